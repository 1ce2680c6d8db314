// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text;

namespace VistaDB.Entity
{
    /// <summary>
    /// Builds the SQLite DDL for a store model: one CREATE TABLE per entity set, with the store
    /// types, NOT NULL, the primary key, and the foreign keys of the model's associations.
    /// </summary>
    internal static class SchemaScript
    {
        /// <summary>
        /// A random (version 4) Guid as lower-case text, the form System.Data.SQLite writes
        /// Guids in when BinaryGUID is off. Used for store-generated Guid keys.
        /// </summary>
        private const string NewGuidText =
            "(lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || " +
            "substr('89ab', 1 + abs(random()) % 4, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6))))";

        private static readonly string[] IntegerTypes = { "tinyint", "smallint", "int", "integer", "bigint" };

        public static string Create(StoreItemCollection store)
        {
            var script = new StringBuilder();
            foreach (EntityContainer container in store.GetItems<EntityContainer>())
            {
                var associations = container.BaseEntitySets.OfType<AssociationSet>().ToList();
                foreach (EntitySet set in container.BaseEntitySets.OfType<EntitySet>())
                {
                    var foreignKeys = associations.Where(a => Dependent(a) == set).ToList();
                    script.Append(CreateTable(set, foreignKeys));
                    foreach (AssociationSet association in foreignKeys)
                    {
                        var columns = association.ElementType.ReferentialConstraints.Single().ToProperties;
                        script.AppendFormat("CREATE INDEX [IX_{0}_{1}] ON [{0}] ({2});\n",
                            TableName(set), string.Join("_", columns.Select(c => c.Name)), ColumnList(columns));
                    }
                }
            }
            return script.ToString();
        }

        private static string CreateTable(EntitySet set, IEnumerable<AssociationSet> foreignKeys)
        {
            var keys = set.ElementType.KeyProperties;
            var lines = new List<string>();
            foreach (EdmProperty property in set.ElementType.Properties)
            {
                string type = property.TypeUsage.EdmType.Name;
                bool identity = property.StoreGeneratedPattern == StoreGeneratedPattern.Identity;
                if (identity && keys.Count == 1 && IntegerTypes.Contains(type))
                {
                    // Only "INTEGER PRIMARY KEY" makes SQLite number the rows itself.
                    lines.Add("[" + property.Name + "] INTEGER PRIMARY KEY AUTOINCREMENT");
                    keys = null;
                    continue;
                }
                string line = "[" + property.Name + "] " + type + (property.Nullable ? "" : " NOT NULL");
                if (identity && type == "uniqueidentifier")
                {
                    line += " DEFAULT " + NewGuidText;
                }
                lines.Add(line);
            }
            if (keys != null)
            {
                lines.Add("PRIMARY KEY (" + ColumnList(keys) + ")");
            }
            foreach (AssociationSet association in foreignKeys)
            {
                ReferentialConstraint constraint = association.ElementType.ReferentialConstraints.Single();
                var principal = (AssociationEndMember)constraint.FromRole;
                lines.Add(string.Format("FOREIGN KEY ({0}) REFERENCES [{1}] ({2}){3}",
                    ColumnList(constraint.ToProperties),
                    TableName(association.AssociationSetEnds[principal.Name].EntitySet),
                    ColumnList(constraint.FromProperties),
                    principal.DeleteBehavior == OperationAction.Cascade ? " ON DELETE CASCADE" : ""));
            }
            return "CREATE TABLE [" + TableName(set) + "] (\n    " + string.Join(",\n    ", lines) + "\n);\n";
        }

        /// <summary>The entity set holding the foreign key of an association, if it has one.</summary>
        private static EntitySet Dependent(AssociationSet association)
        {
            ReferentialConstraint constraint = association.ElementType.ReferentialConstraints.SingleOrDefault();
            return constraint == null ? null : association.AssociationSetEnds[constraint.ToRole.Name].EntitySet;
        }

        private static string TableName(EntitySet set)
        {
            return set.Table ?? set.Name;
        }

        private static string ColumnList(IEnumerable<EdmMember> columns)
        {
            return string.Join(", ", columns.Select(c => "[" + c.Name + "]"));
        }
    }
}
