// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System.Text.RegularExpressions;

namespace VistaDB.Provider
{
    /// <summary>
    /// Rewrites T-SQL "SELECT|UPDATE|DELETE TOP (n)" as SQLite "... LIMIT n". The LIMIT goes at
    /// the end of the statement the TOP belongs to: before the parenthesis that closes its
    /// subquery, or before the end of the text or the next top-level semicolon.
    /// </summary>
    internal static class TopToLimit
    {
        private static readonly Regex Top = new Regex(
            @"\b(SELECT|UPDATE|DELETE)\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string Translate(string sql)
        {
            if (sql == null)
            {
                return null;
            }
            Match match;
            while ((match = Top.Match(sql)).Success)
            {
                string count = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                string head = sql.Substring(0, match.Index) + match.Groups[1].Value + " ";
                string rest = sql.Substring(match.Index + match.Length);
                int end = EndOfStatement(rest);
                sql = head + rest.Substring(0, end).TrimEnd() + " LIMIT " + count + " " + rest.Substring(end);
            }
            return sql;
        }

        /// <summary>Index of the first ')' or ';' outside brackets and string literals, or the length.</summary>
        private static int EndOfStatement(string sql)
        {
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    i = sql.IndexOf('\'', i + 1);
                    if (i < 0)
                    {
                        break;
                    }
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' || c == ';')
                {
                    if (depth == 0)
                    {
                        return i;
                    }
                    if (c == ')')
                    {
                        depth--;
                    }
                }
            }
            return sql.Length;
        }
    }
}
