// Stand-in part: turns the T-SQL that the project sends to SQL Server Compact and SQL Server into SQLite's.
// Shared by the SQL CE stand-in (this folder) and the SQL Server stand-in (stubs/SqlServer links this file).
// Translates: TOP n / TOP (n) -> LIMIT n (also in sub-queries), IF [NOT] EXISTS (...) SELECT ... ELSE SELECT ...
// -> SELECT CASE WHEN ..., getdate() -> datetime('now','localtime'), ISNULL -> IFNULL, LEN -> LENGTH,
// @@identity -> last_insert_rowid(), [db].[dbo]. / dbo. prefixes dropped, N'..' -> '..', '+' next to a string literal
// -> '||', statements run together without ';' are separated, UPDATE t SET ... FROM t -> UPDATE t SET ...,
// CROSS APPLY f(args) m -> dropped, f(args, 'col') in place of each m.col (the stand-in registers f), table hints
// WITH (UPDLOCK, HOLDLOCK) dropped (the stand-ins' transactions take SQLite's write lock of the file at their start);
// in CREATE TABLE: (max) dropped, int IDENTITY(s,i) [PRIMARY KEY] -> INTEGER PRIMARY KEY AUTOINCREMENT, character
// columns get COLLATE NOCASE (SQL Server compares text without case), CLUSTERED/NONCLUSTERED dropped, and a table's
// decimal(p,s) columns are rounded to their scale after each insert and update (triggers), as SQL Server stores them.
// The other type names (nvarchar(n), decimal(p,s), bit, datetime, int, float, varbinary, image) stay as they are:
// Mono.Data.Sqlite hands values back typed by the declared name (decimal, bool, DateTime, int, byte[]).
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public static class TSqlToSqlite
    {
        // a string literal, a [name], a "name", a word (@param, @@global, keyword, name, number), space or comment, one character
        static readonly Regex TokenPattern = new Regex(
            @"\G(?:(?<s>N?'(?:[^']|'')*')|(?<b>\[[^\]]*\]|""[^""]*"")|(?<w>@{0,2}[A-Za-z0-9_$#]+)|(?<c>\s+|--[^\n]*|/\*.*?\*/)|(?<p>.))",
            RegexOptions.Singleline);

        static readonly string[] TextTypes = { "nvarchar", "varchar", "nchar", "char", "ntext", "text" };

        class Token
        {
            public string Text;
            public char Kind; // s string, b bracketed name, w word, c space/comment, p punctuation
            public string After = ""; // text added behind the token

            public Token(string text, char kind) { Text = text; Kind = kind; }
        }

        public static string Translate(string tsql)
        {
            if (string.IsNullOrEmpty(tsql))
                return tsql;
            List<Token> t = Tokenize(TranslateIfExists(tsql));
            TranslateWords(t);
            TranslateApply(t);
            TranslateTop(t);
            TranslateStatements(t);
            TranslateCreateTable(t);
            return Join(t, 0, t.Count);
        }

        public static void CreateDatabase(SqliteConnection cn, string ddlScriptPath)
        {
            string script = File.ReadAllText(ddlScriptPath);
            using (SqliteTransaction transaction = cn.BeginTransaction())
            {
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0)
                        continue;
                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = Translate(batch);
                        cmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            for (Match m = TokenPattern.Match(sql); m.Success && m.Length > 0; m = m.NextMatch())
            {
                char kind = m.Groups["s"].Success ? 's' : m.Groups["b"].Success ? 'b' : m.Groups["w"].Success ? 'w'
                    : m.Groups["c"].Success ? 'c' : 'p';
                tokens.Add(new Token(m.Value, kind));
            }
            return tokens;
        }

        static string Join(List<Token> t, int from, int to)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = from; i < to; i++)
                sb.Append(t[i].Text).Append(t[i].After);
            return sb.ToString();
        }

        static int Next(List<Token> t, int i)
        {
            for (i++; i < t.Count; i++)
                if (t[i].Kind != 'c')
                    return i;
            return -1;
        }

        static int Prev(List<Token> t, int i)
        {
            for (i--; i >= 0; i--)
                if (t[i].Kind != 'c')
                    return i;
            return -1;
        }

        static bool Is(List<Token> t, int i, string text)
        {
            return i >= 0 && i < t.Count && t[i].Kind != 's' && t[i].Kind != 'c'
                && string.Equals(t[i].Text, text, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsName(List<Token> t, int i, string name)
        {
            return i >= 0 && i < t.Count && (t[i].Kind == 'w' || t[i].Kind == 'b')
                && string.Equals(t[i].Kind == 'b' ? t[i].Text.Substring(1, t[i].Text.Length - 2) : t[i].Text, name, StringComparison.OrdinalIgnoreCase);
        }

        static void Blank(List<Token> t, int from, int to)
        {
            for (int i = from; i <= to; i++)
            {
                t[i].Text = "";
                t[i].Kind = 'c';
            }
        }

        // index of the ')' that closes the '(' at open
        static int Closing(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (Is(t, i, "("))
                    depth++;
                else if (Is(t, i, ")") && --depth == 0)
                    return i;
            }
            return t.Count - 1;
        }

        // first token after start at start's level that is a ')' closing that level, a ';', or the end
        static int EndOfLevel(List<Token> t, int start, string stopWord)
        {
            int depth = 0;
            for (int i = start + 1; i < t.Count; i++)
            {
                if (Is(t, i, "("))
                    depth++;
                else if (Is(t, i, ")") && depth-- == 0)
                    return i;
                else if (depth == 0 && (Is(t, i, ";") || (stopWord != null && Is(t, i, stopWord))))
                    return i;
            }
            return t.Count;
        }

        // IF [NOT] EXISTS (q) SELECT a ELSE SELECT b  ->  SELECT CASE WHEN [NOT] EXISTS (q) THEN (SELECT a) ELSE (SELECT b) END
        static string TranslateIfExists(string sql)
        {
            List<Token> t = Tokenize(sql);
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "if"))
                    continue;
                int e = Next(t, i);
                bool not = Is(t, e, "not");
                if (not)
                    e = Next(t, e);
                int open = Next(t, e);
                if (!Is(t, e, "exists") || !Is(t, open, "("))
                    continue;
                int close = Closing(t, open);
                int thenStart = Next(t, close);
                int elseWord = EndOfLevel(t, close, "else");
                int elseStart = Next(t, elseWord);
                if (!Is(t, thenStart, "select") || !Is(t, elseWord, "else") || !Is(t, elseStart, "select"))
                    continue;
                int end = EndOfLevel(t, elseStart, null);
                string caseSelect = "SELECT CASE WHEN " + (not ? "NOT " : "") + "EXISTS " + Join(t, open, close + 1)
                    + " THEN (" + Join(t, thenStart, elseWord).Trim() + ") ELSE (" + Join(t, elseStart, end).Trim() + ") END";
                Blank(t, i, end - 1);
                t[i] = new Token(caseSelect, 'c');
            }
            return Join(t, 0, t.Count);
        }

        static void TranslateWords(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                Token k = t[i];
                int n = Next(t, i);
                // In this chain, LEN becomes SQLite's LENGTH, which counts trailing spaces, unlike
                // SQL Server's LEN, which ignores them.
                if (k.Kind == 's' && k.Text[0] != '\'')
                    k.Text = k.Text.Substring(1);
                else if (Is(t, i, "getdate") && Is(t, n, "(") && Is(t, Next(t, n), ")"))
                {
                    Blank(t, i + 1, Next(t, n));
                    k.Text = "datetime('now','localtime')";
                }
                else if (Is(t, i, "isnull") && Is(t, n, "("))
                    k.Text = "IFNULL";
                else if (Is(t, i, "len") && Is(t, n, "("))
                    k.Text = "LENGTH";
                else if (Is(t, i, "@@identity"))
                    k.Text = "last_insert_rowid()";
                else if (Is(t, i, "clustered") || Is(t, i, "nonclustered"))
                    k.Text = "";
                else if (Is(t, i, "with") && Is(t, n, "("))
                    Blank(t, i, Closing(t, n));
                else if (IsName(t, i, "dbo") && Is(t, i + 1, "."))
                {
                    // [db].[dbo].[table] and [dbo].[table] -> [table]
                    Blank(t, i, i + 1);
                    if (Is(t, i - 1, ".") && i >= 2 && (t[i - 2].Kind == 'w' || t[i - 2].Kind == 'b'))
                        Blank(t, i - 2, i - 1);
                }
            }
            // A '+' beside a string literal always becomes concatenation here, so '5' + 1 gives
            // '51', where SQL Server converts the string and adds, giving 6.
            for (int i = 0; i < t.Count; i++)
            {
                int p = Prev(t, i), n = Next(t, i);
                if (Is(t, i, "+") && ((p >= 0 && t[p].Kind == 's') || (n >= 0 && t[n].Kind == 's')))
                    t[i].Text = "||";
            }
        }

        // CROSS APPLY f(args) [AS] m -> dropped, each m.col -> f(args, 'col'): a table-valued function of one row, as the
        // scalar function of two arguments that the stand-in registers under its name
        static void TranslateApply(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                int apply = Next(t, i), name = Next(t, apply), open = Next(t, name);
                if (!Is(t, i, "cross") || !Is(t, apply, "apply") || !Is(t, open, "("))
                    continue;
                int close = Closing(t, open), alias = Next(t, close);
                alias = Is(t, alias, "as") ? Next(t, alias) : alias;
                string call = t[name].Text.Trim('[', ']') + "(" + Join(t, open + 1, close) + ", '", aliasName = t[alias].Text.Trim('[', ']');
                Blank(t, i, alias);
                for (int k = 0; k + 2 < t.Count; k++)
                    if (IsName(t, k, aliasName) && Is(t, k + 1, ".") && (t[k + 2].Kind == 'w' || t[k + 2].Kind == 'b'))
                    {
                        t[k].Text = call + t[k + 2].Text.Trim('[', ']') + "')";
                        Blank(t, k + 1, k + 2);
                    }
            }
        }

        // SELECT [DISTINCT] TOP n ... -> SELECT [DISTINCT] ... LIMIT n, at the end of that select's level
        static void TranslateTop(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "select"))
                    continue;
                int top = Next(t, i);
                if (Is(t, top, "distinct") || Is(t, top, "all"))
                    top = Next(t, top);
                if (!Is(t, top, "top"))
                    continue;
                int count = Next(t, top);
                if (count < 0)
                    continue;
                string limit;
                if (Is(t, count, "("))
                {
                    int close = Closing(t, count);
                    limit = Join(t, count + 1, close).Trim();
                    Blank(t, top, close);
                }
                else
                {
                    limit = t[count].Text;
                    Blank(t, top, count);
                }
                t[Prev(t, EndOfLevel(t, i, null))].After += " LIMIT " + limit;
            }
        }

        // statements run together ("insert ... ) insert ...") get their ';'; UPDATE t SET ... FROM t WHERE ... loses "FROM t"
        static void TranslateStatements(List<Token> t)
        {
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                if (Is(t, i, "("))
                    depth++;
                else if (Is(t, i, ")"))
                    depth--;
                if (depth != 0 || !(Is(t, i, "insert") || Is(t, i, "update") || Is(t, i, "delete")))
                    continue;
                int p = Prev(t, i);
                if (p >= 0 && !Is(t, p, ";") && !Is(t, p, "on"))
                    t[p].After += ";";
                if (!Is(t, i, "update"))
                    continue;
                int target = Next(t, i);
                int end = EndOfLevel(t, i, null);
                int from = target;
                while (from >= 0 && from < end && !Is(t, from, "from"))
                    from = Is(t, from, "(") ? Closing(t, from) + 1 : from + 1;
                int table = Next(t, from);
                int after = Next(t, table);
                if (from < end && table >= 0 && (t[table].Kind == 'w' || t[table].Kind == 'b')
                    && IsName(t, target, t[table].Text.Trim('[', ']')) && (after < 0 || after >= end || Is(t, after, "where")))
                    Blank(t, from, table);
            }
        }

        static void TranslateCreateTable(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "create") || !Is(t, Next(t, i), "table"))
                    continue;
                int open = i;
                while (open < t.Count && !Is(t, open, "("))
                    open++;
                int close = Closing(t, open);
                int depth = 0;
                List<string> scaled = new List<string>();
                for (int k = open; k < close; k++)
                {
                    if (Is(t, k, "("))
                        depth++;
                    else if (Is(t, k, ")"))
                        depth--;
                    if (depth != 1 || t[k].Kind != 'w')
                        continue;
                    int n = Next(t, k);
                    int typeEnd = k;
                    if (Is(t, n, "(") && Is(t, Next(t, n), "max"))
                        Blank(t, n, Closing(t, n));
                    else if (Is(t, n, "("))
                        typeEnd = Closing(t, n);
                    // SQLite's NOCASE folds only ASCII letters, so non-ASCII text still compares
                    // with case, unlike SQL Server's case-insensitive collations.
                    if (Array.Exists(TextTypes, x => Is(t, k, x)) && Prev(t, k) >= 0 && (t[Prev(t, k)].Kind == 'b' || t[Prev(t, k)].Kind == 'w'))
                        t[typeEnd].After += " COLLATE NOCASE";
                    else if ((Is(t, k, "decimal") || Is(t, k, "numeric")) && typeEnd > k && Is(t, Prev(t, Prev(t, typeEnd)), ","))
                        scaled.Add(t[Prev(t, k)].Text + " = round(" + t[Prev(t, k)].Text + ", " + t[Prev(t, typeEnd)].Text + ")");
                    else if (Is(t, k, "identity"))
                    {
                        t[Prev(t, k)].Text = "INTEGER";
                        if (typeEnd > k)
                            Blank(t, k + 1, typeEnd);
                        t[k].Text = "PRIMARY KEY AUTOINCREMENT";
                        for (int m = Next(t, k); m >= 0 && !Is(t, m, ",") && !Is(t, m, ")"); m = Next(t, m))
                            if (Is(t, m, "primary") && Is(t, Next(t, m), "key"))
                                Blank(t, m, Next(t, m));
                    }
                }
                string table = t[Prev(t, open)].Text, round = " ON " + table + " BEGIN UPDATE " + table + " SET " + string.Join(", ", scaled) + " WHERE rowid = new.rowid; END";
                if (scaled.Count > 0)
                    t[close].After += "; CREATE TRIGGER [" + table.Trim('[', ']') + "_scale_insert] AFTER INSERT" + round
                        + "; CREATE TRIGGER [" + table.Trim('[', ']') + "_scale_update] AFTER UPDATE" + round;
                i = close;
            }
        }
    }
}
