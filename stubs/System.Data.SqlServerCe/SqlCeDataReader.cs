// Stand-in for SQL Server Compact's SqlCeDataReader: reads the rows of a SQLite result and hands the values back with the
// types SQL Server gives them: whole numbers as int (bigint columns as long), and for a computed column (getdate(),
// ISNULL(date, date)) a date text as DateTime. Declared decimal, bit, datetime and binary columns come typed from
// Mono.Data.Sqlite.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : DbDataReader
    {
        static readonly Regex DateText = new Regex(@"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d:\d\d(\.\d+)?$");

        readonly SqliteDataReader _inner;
        readonly SqliteCommand _command;

        internal SqlCeDataReader(SqliteDataReader inner, SqliteCommand command)
        {
            _inner = inner;
            _command = command;
        }

        public override object GetValue(int ordinal)
        {
            object value = _inner.GetValue(ordinal);
            string declared = _inner.GetDataTypeName(ordinal) ?? "";
            if (value is long && !declared.StartsWith("bigint", StringComparison.OrdinalIgnoreCase)
                && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                return (int)(long)value;
            // Any text value with no declared column type that matches DateText comes back as a
            // DateTime, including a plain string constant in the select list; SQL Server Compact
            // returns such a constant as a string.
            if (value is string && declared.Length == 0 && DateText.IsMatch((string)value))
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            return value;
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }

        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override char GetChar(int ordinal) { return _inner.GetChar(ordinal); }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture); }

        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture); }

        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture); }

        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture); }

        public override Guid GetGuid(int ordinal) { return _inner.GetGuid(ordinal); }

        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }

        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }

        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }

        public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture); }

        public override string GetDataTypeName(int ordinal) { return _inner.GetDataTypeName(ordinal); }

        public override Type GetFieldType(int ordinal)
        {
            Type type = _inner.GetFieldType(ordinal);
            return type == typeof(long) && !GetDataTypeName(ordinal).StartsWith("bigint", StringComparison.OrdinalIgnoreCase) ? typeof(int) : type;
        }

        public override string GetName(int ordinal) { return _inner.GetName(ordinal); }

        public override int GetOrdinal(string name) { return _inner.GetOrdinal(name); }

        public override bool IsDBNull(int ordinal) { return _inner.IsDBNull(ordinal); }

        public override int FieldCount { get { return _inner.FieldCount; } }

        public override bool HasRows { get { return _inner.HasRows; } }

        public override bool IsClosed { get { return _inner.IsClosed; } }

        public override int RecordsAffected { get { return _inner.RecordsAffected; } }

        public override int Depth { get { return _inner.Depth; } }

        public override bool Read() { return _inner.Read(); }

        public override bool NextResult() { return _inner.NextResult(); }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        public override void Close()
        {
            _inner.Close();
            _command.Dispose();
        }
    }
}
