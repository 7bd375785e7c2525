/*
 * Runs record look-ups on one table through a single Search method. Each public method builds a
 * WHERE on Id, Code or a LIKE pattern, appends the caller's cond as it stands, then adds an ORDER
 * BY and/or LIMIT. Search appends the look-up value to the caller's parameters and reads through
 * the instance's own TConnection. Single-record look-ups give that record's fields as separate
 * items. SearchLike gives one joined text per record.
 */
using System;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using TLibs;

namespace TWebApi
{
    /// <summary>
    /// Record look-ups on one table. Sql, when given, is the select (with its FROM) to use instead of
    /// "SELECT Id,OtherFields FROM TableName"; Cond is added after the look-up's own condition. A miss
    /// answers false with the reason in LastError of the connection.
    /// </summary>
    public class TableGet
    {
        /// <summary>
        /// Null when no bytes or zero bytes are given, which makes Select build its own statement.
        /// </summary>
        private readonly string sql;
        private readonly string tableName;
        /// <summary>
        /// Each TableGet has its own connection, so LastError reports this instance's last failure
        /// only.
        /// </summary>
        private readonly TConnection conn = new TConnection();

        public TableGet(byte[] sql, string tableName)
        {
            this.sql = sql == null || sql.Length == 0 ? null : Encoding.UTF8.GetString(sql);
            this.tableName = tableName;
        }

        /// <summary>
        /// With sql null, otherFields "Name,Price" gives "SELECT Id,Name,Price FROM " followed by
        /// the table name as TConnection.Quote returns it. A given sql ignores both arguments.
        /// Because cond is appended straight after the look-up condition, it needs its own leading
        /// space and connector, such as " AND Active=1".
        /// </summary>
        private string Select(string otherFields) => sql ?? "SELECT Id" + (string.IsNullOrEmpty(otherFields) ? "" : "," + otherFields) + " FROM " + TConnection.Quote(tableName);

        private bool Search(string where, MySqlParameter value, string order, bool allRows, MySqlParameter[] pars, out TList<string> rows, out string resultMessage)
        {
            rows = null;
            resultMessage = string.Empty;
            try
            {
                // The look-up parameter goes last, after the caller's, so every name used in cond
                // must be in pars.
                MySqlParameter[] all = (pars ?? new MySqlParameter[0]).Concat(new[] { value }).ToArray();
                using (MySqlDataReader reader = conn.Read(where + order, all))
                {
                    TList<string> found = new TList<string>();
                    while (reader.Read())
                    {
                        if (!allRows)
                        {
                            // A single-record look-up takes the first row's fields as separate
                            // items and reads no further rows.
                            found = TConnection.Row(reader);
                            break;
                        }
                        found.Add(string.Join(TConvert.S3N, TConnection.Row(reader)));
                    }
                    if (found.Count == 0)
                    {
                        // No row counts as a failure, not as an empty result.
                        conn.LastError = resultMessage = "Record not found";
                        return false;
                    }
                    rows = found;
                    return true;
                }
            }
            catch (Exception e)
            {
                conn.LastError = resultMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The other look-ups get at most one record from LIMIT 1 here, or from the LIMIT inside
        /// SearchNext.
        /// </summary>
        public bool SearchId(bool checkLock, uint id, string otherFields, bool postDate, string cond, MySqlParameter[] pars, out TList<string> rows, out string resultMessage)
            => Search(Select(otherFields) + " WHERE Id=@Id" + cond, TConnection.Par("@Id", MySqlDbType.UInt32, id), " LIMIT 1", false, pars, out rows, out resultMessage);

        public bool SearchCode(bool checkLock, string code, string otherFields, bool postDate, string cond, MySqlParameter[] pars, out TList<string> rows, out string resultMessage)
            => Search(Select(otherFields) + " WHERE Code=@Code" + cond, TConnection.Par("@Code", MySqlDbType.VarChar, code), " LIMIT 1", false, pars, out rows, out resultMessage);

        /// <summary>The record whose Code comes next after code (Operator &gt; or &gt;=) or before it (&lt; or &lt;=).</summary>
        public bool SearchNext(bool checkLock, string code, string otherFields, bool postDate, string op, string cond, MySqlParameter[] pars, out TList<string> rows, out string resultMessage)
        {
            // Only these four operators are let into the SQL text, since op is concatenated rather
            // than passed as a parameter.
            if (op != ">" && op != ">=" && op != "<" && op != "<=")
            {
                rows = null;
                conn.LastError = resultMessage = "Unknown operator: " + op;
                return false;
            }
            // For op "<" and code "B0", the query is "WHERE Code<@Code" plus cond, then "ORDER BY
            // Code DESC LIMIT 1". It yields the largest code below "B0". Ascending order with ">"
            // or ">=" yields the smallest code above instead.
            return Search(Select(otherFields) + " WHERE Code" + op + "@Code" + cond, TConnection.Par("@Code", MySqlDbType.VarChar, code),
                " ORDER BY Code" + (op[0] == '<' ? " DESC" : "") + " LIMIT 1", false, pars, out rows, out resultMessage);
        }

        /// <summary>The records whose field starts with value, each as its fields joined by TConvert.S3N.</summary>
        public bool SearchLike(bool checkLock, string field, string value, string otherFields, byte isWhere, string cond, MySqlParameter[] pars, out TList<string> rows, out string resultMessage)
            => Search(Select(otherFields) + " WHERE " + TConnection.Quote(field) + " LIKE @Like" + cond, TConnection.Par("@Like", MySqlDbType.VarChar, value + "%"),
                " ORDER BY " + TConnection.Quote(field) + " LIMIT 100", true, pars, out rows, out resultMessage);
    }
}
