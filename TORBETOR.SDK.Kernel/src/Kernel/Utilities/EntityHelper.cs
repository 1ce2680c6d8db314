/*
 * Finds the store names that the Entity Framework mapping gives an entity type and one of its
 * properties, wrapped in square brackets. Both public methods go through GetMappingFragment. That
 * method opens a Context and walks from the CLR type to its conceptual entity set, then to that
 * set's storage mapping.
 */
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;
using TORBETOR.SDK.Kernel.Models;

namespace TORBETOR.SDK.Kernel.Utilities
{
    /// <summary>
    /// Table and column names as the Entity Framework mapping stores them, quoted so that the SQL
    /// built from them runs on SQL Server and on VistaDB alike.
    /// </summary>
    public static class EntityHelper
    {
        public static string GetDBTableName<T>()
        {
            var fragment = GetMappingFragment<T>();
            // Table is set only when the mapping names a table explicitly. Otherwise the store
            // entity set's name is the table name.
            return $"[{fragment.StoreEntitySet.Table ?? fragment.StoreEntitySet.Name}]";
        }

        public static string GetDBTableNameColumnName<T>(string propertyName)
        {
            var column = GetMappingFragment<T>().PropertyMappings.OfType<ScalarPropertyMapping>()
                .Single(m => m.Property.Name == propertyName).Column;
            return $"[{column.Name}]";
        }

        private static MappingFragment GetMappingFragment<T>()
        {
            using (var db = new Context())
            {
                var metadata = ((IObjectContextAdapter)db).ObjectContext.MetadataWorkspace;
                var objectItems = (ObjectItemCollection)metadata.GetItemCollection(DataSpace.OSpace);
                var entityType = metadata.GetItems<EntityType>(DataSpace.OSpace).Single(e => objectItems.GetClrType(e) == typeof(T));
                var entitySet = metadata.GetItems<EntityContainer>(DataSpace.CSpace).Single().EntitySets
                    .Single(s => s.ElementType.Name == entityType.Name);
                // Each Single throws unless there is exactly one match, so T must be a mapped type
                // with one type mapping and one fragment.
                return metadata.GetItems<EntityContainerMapping>(DataSpace.CSSpace).Single().EntitySetMappings
                    .Single(s => s.EntitySet == entitySet).EntityTypeMappings.Single().Fragments.Single();
            }
        }
    }
}
