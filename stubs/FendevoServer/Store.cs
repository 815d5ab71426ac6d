// Stand-in part (global Fendevo server): its store, one SQLite file GlobalFendevo.db in the data folder, made from
// FendevoServer.sql by the T-SQL translation of the SQL CE stand-in. A data class of the contract is written to and read
// from the columns named after its properties (a stone's StoneNumber is the column StockNumber), a suffix naming the
// columns of a stone's second fingerprint. Callers hold Lock around what they read and write together.
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Reflection;
using Mono.Data.Sqlite;

namespace FendevoServerStub
{
    static class Store
    {
        internal static readonly object Lock = new object();
        static readonly Type[] ColumnTypes = { typeof(string), typeof(int), typeof(decimal), typeof(double), typeof(bool), typeof(DateTime), typeof(byte[]) };
        static string _connectionString;

        /// <summary>Opens (and first makes) the store of the data folder.</summary>
        internal static void Open(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            string file = Path.Combine(dataFolder, "GlobalFendevo.db");
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = file;
            _connectionString = builder.ConnectionString;
            if (File.Exists(file))
                return;
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FendevoServer.sql");
            try
            {
                using (SqliteConnection cn = Connect(_connectionString))
                    TSqlToSqlite.CreateDatabase(cn, script);
            }
            catch
            {
                File.Delete(file);
                throw;
            }
        }

        internal static SqliteConnection Connect(string connectionString)
        {
            // the file keeps its journal mode (the SQL CE stand-in keeps the client's Fendevo.sdf in WAL)
            SqliteConnection cn = new SqliteConnection(connectionString + ";Journal Mode=Default");
            cn.Open();
            return cn;
        }

        internal static SqliteConnection Connect()
        {
            return Connect(_connectionString);
        }

        // args: name, value, name, value, ...
        static SqliteCommand Command(SqliteConnection cn, string sql, object[] args)
        {
            SqliteCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i + 1 < args.Length; i += 2)
                cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Runs a statement on the store; args: name, value, name, value, ... Answers the rows it changed.</summary>
        internal static int Execute(string sql, params object[] args)
        {
            using (SqliteConnection cn = Connect())
            using (SqliteCommand cmd = Command(cn, sql, args))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>The rows of a query on the store, each by column name (NULL as null).</summary>
        internal static List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (SqliteConnection cn = Connect())
            using (SqliteCommand cmd = Command(cn, sql, args))
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            return rows;
        }

        /// <summary>The first row of a query, or null.</summary>
        internal static Dictionary<string, object> Row(string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = Rows(sql, args);
            return rows.Count == 0 ? null : rows[0];
        }

        /// <summary>A value of a row as T (default when the row lacks it or it is NULL).</summary>
        internal static T Get<T>(Dictionary<string, object> row, string column)
        {
            object value;
            if (!row.TryGetValue(column, out value) || value == null)
                return default(T);
            return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        // the columns of a table: a data class's properties that have none are not kept
        static List<string> Columns(SqliteConnection cn, string table)
        {
            List<string> columns = new List<string>();
            using (SqliteCommand cmd = Command(cn, "PRAGMA table_info(" + table + ")", new object[0]))
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    columns.Add(reader.GetString(1));
            return columns;
        }

        internal static void Insert(SqliteConnection cn, string table, Dictionary<string, object> values)
        {
            List<string> columns = new List<string>(), names = new List<string>();
            List<object> args = new List<object>();
            List<string> known = Columns(cn, table);
            foreach (KeyValuePair<string, object> value in values)
            {
                if (!known.Exists(c => string.Equals(c, value.Key, StringComparison.OrdinalIgnoreCase)))
                    continue;
                columns.Add("[" + value.Key + "]");
                names.Add("@p" + names.Count);
                args.Add(names[names.Count - 1]);
                args.Add(value.Value);
            }
            using (SqliteCommand cmd = Command(cn, "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES ("
                + string.Join(", ", names) + ")", args.ToArray()))
                cmd.ExecuteNonQuery();
        }

        internal static void Insert(string table, Dictionary<string, object> values)
        {
            using (SqliteConnection cn = Connect())
                Insert(cn, table, values);
        }

        /// <summary>Updates the row whose key column holds the values' key, or inserts it when there is none.</summary>
        internal static void Upsert(string table, string key, Dictionary<string, object> values)
        {
            List<string> sets = new List<string>();
            List<object> args = new List<object> { "@key", values[key] };
            using (SqliteConnection cn = Connect())
            {
                List<string> known = Columns(cn, table);
                foreach (KeyValuePair<string, object> value in values)
                {
                    if (!known.Exists(c => string.Equals(c, value.Key, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    sets.Add("[" + value.Key + "] = @p" + sets.Count);
                    args.Add("@p" + (sets.Count - 1));
                    args.Add(value.Value);
                }
                using (SqliteCommand cmd = Command(cn, "UPDATE " + table + " SET " + string.Join(", ", sets) + " WHERE [" + key + "] = @key", args.ToArray()))
                    if (cmd.ExecuteNonQuery() == 0)
                        Insert(cn, table, values);
            }
        }

        /// <summary>
        /// The values of a data class's properties by column name (with the suffix): those named, or all. A date that
        /// was never set is NULL.
        /// </summary>
        internal static Dictionary<string, object> Values(object info, string suffix, params string[] names)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo p in info.GetType().GetProperties())
            {
                if (Array.IndexOf(ColumnTypes, p.PropertyType) < 0 || (names.Length > 0 && Array.IndexOf(names, p.Name) < 0))
                    continue;
                object value = p.GetValue(info, null);
                values[Column(p.Name) + suffix] = value is DateTime && (DateTime)value == default(DateTime) ? null : value;
            }
            return values;
        }

        /// <summary>Sets a data class's properties from the columns of a row named after them (with the suffix).</summary>
        internal static void Fill(Dictionary<string, object> row, object info, string suffix)
        {
            foreach (PropertyInfo p in info.GetType().GetProperties())
            {
                object value;
                if (Array.IndexOf(ColumnTypes, p.PropertyType) >= 0 && p.CanWrite
                    && row.TryGetValue(Column(p.Name) + suffix, out value) && value != null)
                    p.SetValue(info, value is byte[] ? value : Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture), null);
            }
        }

        static string Column(string property)
        {
            return property == "StoneNumber" ? "StockNumber" : property;
        }
    }
}
