// PLACEHOLDER of the T-SQL to SQLite translation of the SQL CE stand-in (issue 7), only so that the SQL Server
// stand-in compiles until the real file lands on main; at the merge main's version replaces this one.
using System.IO;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public static class TSqlToSqlite
    {
        public static string Translate(string tsql)
        {
            string s = Regex.Replace(tsql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\(max\)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bgetdate\(\)", "CURRENT_TIMESTAMP", RegexOptions.IgnoreCase);
            return Regex.Replace(s, @"\[([^\]]*)\]", "\"$1\"");
        }

        public static void CreateDatabase(Mono.Data.Sqlite.SqliteConnection cn, string ddlScriptPath)
        {
            foreach (string batch in Regex.Split(File.ReadAllText(ddlScriptPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0)
                    continue;
                using (Mono.Data.Sqlite.SqliteCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = Translate(batch);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
