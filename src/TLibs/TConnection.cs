/*
 * Runs MySQL statements for the server and keeps the per-thread transaction that they share. The
 * statement methods end in Read, Scalar or NonQuery, which take their command from Command.
 * Command joins the thread's transaction or opens a connection of its own, rewrites procedure
 * texts into CALLs, names raw values after the @names in the text and swaps {Name} markers. The
 * many same-shaped public methods are aliases of those three. The table methods build INSERT and
 * UPDATE texts from request parameters and check unique fields first, then run an optional hook
 * and write the action log. They report failure by returning false and leaving the reason in the
 * thread's LastError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using QueueServer;
using TWebApi;

namespace TLibs
{
    /// <summary>
    /// The one connection class. A text whose first word holds an underscore is a stored procedure: it runs
    /// as CALL name(…) with the numbers of that word, the rest of the text and the parameters handed in;
    /// {Name} is the parameter Name; any other text runs as it is handed in. A transaction begun on a thread
    /// is used by every statement of that thread until Commit, Clear or TableUnlock ends it.
    /// </summary>
    public class TConnection
    {
        /// <summary>
        /// Per thread, so every TConnection used on one thread shares it: while it is set,
        /// statements run on its connection whatever connection string the instance holds, and
        /// other threads never see it.
        /// </summary>
        [ThreadStatic] private static MySqlTransaction transaction;
        /// <summary>
        /// Also per thread: Fail writes it, and Clear hands it out and empties it, so a reason
        /// stays until BeginTrans or Clear resets it.
        /// </summary>
        [ThreadStatic] private static string lastError;
        /// <summary>
        /// Matches a text that is one word; Command then runs it as CALL word(...) with every
        /// handed parameter, and a bare word without an underscore matches too.
        /// </summary>
        private static readonly Regex Identifier = new Regex(@"^\w+$");
        private static readonly Regex ParamName = new Regex(@"[@?](\w+)");
        /// <summary>A first word that holds an underscore names a procedure; the rest of the text is one argument.</summary>
        private static readonly Regex Procedure = new Regex(@"^\s*(\w*_\w*)(?:\s+(.*))?$", RegexOptions.Singleline);
        /// <summary>{Name} stands for the parameter Name that is handed in with the statement.</summary>
        private static readonly Regex Marker = new Regex(@"\{(\w+)\}");
        private readonly string connectionString;

        public TConnection() { }
        public TConnection(string connectionString) { this.connectionString = connectionString; }

        /// <summary>
        /// Null or empty falls back to Program.SiasDb, so the parameterless constructor connects
        /// there.
        /// </summary>
        public string ConnectionString => string.IsNullOrEmpty(connectionString) ? Program.SiasDb : connectionString;
        public string LastError { get { return lastError ?? string.Empty; } set { lastError = value; } }
        /// <summary>The folder of uploaded files (setting UPLOAD_PATH), made when missing; it ends with '/'.</summary>
        public string UploadPath => Directory.CreateDirectory(TApp.AppSettingValue("UPLOAD_PATH", Path.Combine(Path.GetTempPath(), "queueserver"))).FullName.TrimEnd('/') + "/";

        #region core
        /// <summary>
        /// owned tells the caller that the command holds a connection opened here, with no thread
        /// transaction, which it must dispose; inside a transaction the command joins that
        /// transaction instead.
        /// </summary>
        private MySqlCommand Command(string sql, object[] values, out bool owned)
        {
            MySqlConnection connection = transaction?.Connection;
            owned = connection == null;
            if (owned)
            {
                connection = new MySqlConnection(ConnectionString);
                connection.Open();
            }
            MySqlCommand cmd = new MySqlCommand(sql, connection, owned ? null : transaction);
            // Example: "sp_12_list foo" splits into sp, 12 and list; 12 becomes @_arg0 as a long,
            // "foo" becomes @_arg1, and the text left is "sp_list", which runs as CALL
            // sp_list(@_arg0,@_arg1,...) with any handed values after them.
            Match procedure = Procedure.Match(sql);
            if (procedure.Success)
            {
                string[] parts = procedure.Groups[1].Value.Split('_');
                // Only all-digit parts are taken, in order; the empty parts that doubled
                // underscores leave are dropped, and each name counts from the parameters already
                // added, so names stay unique.
                foreach (string number in parts.Where(part => part.Length != 0 && part.All(char.IsDigit)))
                    cmd.Parameters.AddWithValue("@_arg" + cmd.Parameters.Count, long.Parse(number));
                if (procedure.Groups[2].Value.Trim().Length != 0)
                    cmd.Parameters.AddWithValue("@_arg" + cmd.Parameters.Count, procedure.Groups[2].Value.Trim());
                // The name is joined again without its number parts, e.g. "a__b_3" gives "a_b".
                sql = string.Join("_", parts.Where(part => part.Length != 0 && !part.All(char.IsDigit)));
            }
            // Names come from the rewritten text, so a procedure text usually has none and its raw
            // values fall back to @p0, @p1 and so on.
            List<string> names = ParamName.Matches(sql).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            for (int i = 0; values != null && i < values.Length; i++)
            {
                MySqlParameter p = values[i] as MySqlParameter;
                // A MySqlParameter handed in is cloned, so the caller's object is not itself added
                // to this command. A raw value takes the i-th name: "VALUES (@uid,@ut)" with
                // values 5 and 1 gives @uid=5 and @ut=1, and values beyond the names get @p plus
                // their index.
                cmd.Parameters.Add(p != null ? (MySqlParameter)p.Clone() : new MySqlParameter("@" + (i < names.Count ? names[i] : "p" + i), values[i]));
            }
            // Names without their prefix, in the order they were added: procedure arguments first,
            // then the handed values.
            List<string> handed = cmd.Parameters.Cast<MySqlParameter>().Select(p => p.ParameterName.TrimStart('@', '?')).ToList();
            // {Name} becomes @Name only when such a parameter was handed; an unmatched marker
            // stays in the text as written. E.g. "WHERE Id={Id}" with Par("@Id", ...) runs as
            // "WHERE Id=@Id".
            cmd.CommandText = Marker.Replace(sql, m => handed.Contains(m.Groups[1].Value) ? "@" + m.Groups[1].Value : m.Value);
            // Tested on the text before marker replacement; a one-word text becomes a call with
            // the parameters in handed order.
            if (Identifier.IsMatch(sql))
                cmd.CommandText = "CALL " + sql + "(" + string.Join(",", handed.Select(name => "@" + name)) + ")";
            return cmd;
        }

        /// <summary>
        /// Only a connection that the command opened itself is disposed; a transaction's connection
        /// stays open until End.
        /// </summary>
        private static void Release(MySqlCommand cmd, bool owned)
        {
            if (owned)
                cmd.Connection.Dispose();
            cmd.Dispose();
        }

        /// <summary>
        /// On success the caller owns the reader; with CloseConnection, disposing it closes an
        /// owned connection, while in a transaction the connection stays with the transaction. On
        /// failure the command and any owned connection are released before the exception is
        /// rethrown.
        /// </summary>
        public MySqlDataReader Read(string sql, params MySqlParameter[] pars)
        {
            MySqlCommand cmd = Command(sql, pars, out bool owned);
            try
            {
                return cmd.ExecuteReader(owned ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            }
            catch
            {
                Release(cmd, owned);
                throw;
            }
        }

        /// <summary>
        /// The command is released in every case; a database NULL comes back as null, and so does
        /// an empty result.
        /// </summary>
        public object Scalar(string sql, object[] values)
        {
            MySqlCommand cmd = Command(sql, values, out bool owned);
            try
            {
                object value = cmd.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
            finally { Release(cmd, owned); }
        }

        /// <summary>
        /// Returns the affected row count and gives the auto-increment Id of the statement.
        /// </summary>
        public int NonQuery(string sql, object[] values, out long lastId)
        {
            MySqlCommand cmd = Command(sql, values, out bool owned);
            try
            {
                int rows = cmd.ExecuteNonQuery();
                lastId = cmd.LastInsertedId;
                // When the command reports no Id and the text is a CALL, the Id is read with
                // LAST_INSERT_ID() on the same connection and transaction, before Release can
                // close an owned connection.
                if (lastId <= 0 && cmd.CommandText.StartsWith("CALL "))
                    lastId = Convert.ToInt64(new MySqlCommand("SELECT LAST_INSERT_ID()", cmd.Connection, cmd.Transaction).ExecuteScalar());
                return rows;
            }
            finally { Release(cmd, owned); }
        }
        #endregion

        #region readers
        /// <summary>
        /// All three are Read: the caller must dispose the reader, which keeps an owned connection
        /// open until then.
        /// </summary>
        public MySqlDataReader TableRead(string sql, params MySqlParameter[] pars) => Read(sql, pars);
        public MySqlDataReader ExecReader(string sql, params MySqlParameter[] pars) => Read(sql, pars);
        public MySqlDataReader Query(string sql, MySqlParameter[] pars) => Read(sql, pars);

        /// <summary>The reader stands on its first row; null when there is none.</summary>
        public MySqlDataReader ExecSqlReader(string sql, params MySqlParameter[] pars)
        {
            // Advances once; an empty result is disposed here, so null means no row and nothing to
            // dispose.
            MySqlDataReader reader = Read(sql, pars);
            if (reader.Read())
                return reader;
            reader.Dispose();
            return null;
        }
        #endregion

        #region scalars
        /// <summary>
        /// Each scalar alias is Scalar: first column of the first row, or null for no row or NULL;
        /// GetStr turns it into text and keeps null.
        /// </summary>
        public object ExecScalar(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);
        public object QueryScalar(string sql, MySqlParameter[] pars) => Scalar(sql, pars);
        public object GetScalarValue(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);
        public object ExecuteReadString(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);
        public object GetVar(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);
        public object ExecSqlScalar(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);
        public string GetStr(string sql, params MySqlParameter[] pars) => Scalar(sql, pars)?.ToString();
        #endregion

        #region statements
        public int ExecSql(string sql, params object[] values) => NonQuery(sql, values, out long _);
        public int Execute(string sql, params MySqlParameter[] pars) => NonQuery(sql, pars, out long _);
        public int ExecuteString(string sql, params MySqlParameter[] pars) => NonQuery(sql, pars, out long _);
        public int ExecNonQuery(string sql, params MySqlParameter[] pars) => NonQuery(sql, pars, out long _);
        /// <summary>
        /// The out forms also give the insert Id, which NonQuery fills, including the CALL case.
        /// </summary>
        public void ExecNonQuery(string sql, out long lastId, out int rows, params MySqlParameter[] pars) => rows = NonQuery(sql, pars, out lastId);
        public void ExecuteReturnCountString(string sql, out long lastId, out int rows, params MySqlParameter[] pars) => rows = NonQuery(sql, pars, out lastId);
        public void ExecSqlScalar(string sql, out long lastId, out int rows, params MySqlParameter[] pars) => rows = NonQuery(sql, pars, out lastId);

        /// <summary>
        /// A failing statement throws rather than returning false; false comes only from a negative
        /// count.
        /// </summary>
        public bool Commit(string sql, params MySqlParameter[] pars) => NonQuery(sql, pars, out long _) >= 0;

        public bool Commit(string sql, ref long lastId, ref int rows, params MySqlParameter[] pars)
        {
            rows = NonQuery(sql, pars, out lastId);
            return rows >= 0;
        }
        #endregion

        #region transaction
        /// <summary>
        /// Both start a thread-wide transaction, read-committed or repeatable-read; 0 means begun,
        /// and 1 means it failed with errMess holding the reason.
        /// </summary>
        public byte BeginTransTableRead(out string errMess) => BeginTrans(IsolationLevel.ReadCommitted, out errMess);
        public byte BeginTransReadWrite(out string errMess) => BeginTrans(IsolationLevel.RepeatableRead, out errMess);

        private byte BeginTrans(IsolationLevel level, out string errMess)
        {
            // An open transaction on the thread is rolled back first, so beginning again does not
            // leave its connection open.
            End(false);
            errMess = string.Empty;
            LastError = string.Empty;
            try
            {
                MySqlConnection connection = new MySqlConnection(ConnectionString);
                connection.Open();
                // From here on, statements on this thread run inside it until Commit, TableUnlock
                // or Clear.
                transaction = connection.BeginTransaction(level);
                return 0;
            }
            catch (Exception e)
            {
                errMess = e.Message;
                return 1;
            }
        }

        private static void End(bool commit)
        {
            // The field is cleared before the commit or rollback, so a failure there still leaves
            // the thread with no transaction; the connection is disposed in the finally either
            // way.
            MySqlTransaction t = transaction;
            transaction = null;
            if (t == null)
                return;
            MySqlConnection connection = t.Connection;
            try
            {
                if (commit) t.Commit(); else t.Rollback();
            }
            finally { connection?.Dispose(); }
        }

        /// <summary>
        /// Commit and TableUnlock both commit; Clear rolls back.
        /// </summary>
        public void Commit() => End(true);
        public void TableUnlock() => End(true);
        public void Clear() => Clear(out string _);

        /// <summary>Rolls back what the transaction did and hands out the error that stopped it.</summary>
        public void Clear(out string resultMessage)
        {
            // Read before End, so a reason set by a failed step reaches resultMessage, and
            // LastError is emptied for the next work.
            resultMessage = LastError;
            LastError = string.Empty;
            End(false);
        }
        #endregion

        #region parameters
        /// <summary>
        /// The value is set after the type, so the declared type is kept rather than inferred from
        /// the value.
        /// </summary>
        public static MySqlParameter Par(string name, MySqlDbType type, object value) => new MySqlParameter(name, type) { Value = value };

        /// <summary>
        /// The request type picks both the MySQL type and the converter for the value, and the name
        /// gets its @ prefix.
        /// </summary>
        public static MySqlParameter Par(RequestParam par) => Par("@" + par.Name, TWebUtil.SqlDataTypes[par.Type], TWebUtil.ParamValue[par.Type](par.Value));

        /// <summary>Builds "`a`=@a,`b`=@b" and its parameters from count items of pars starting at start.</summary>
        public static void BuildPars(RequestParam[] pars, int start, int count, int unused, out MySqlParameter[] par, out StringBuilder sb)
        {
            sb = new StringBuilder();
            par = new MySqlParameter[count];
            for (int i = 0; i < count; i++)
            {
                par[i] = Par(pars[start + i]);
                // Example: names a and b from start 0 with count 2 give "`a`=@a,`b`=@b" and two
                // parameters; the column is quoted, the parameter name is not.
                sb.Append(i == 0 ? "" : ",").Append(Quote(pars[start + i].Name)).Append("=@").Append(pars[start + i].Name);
            }
        }

        /// <summary>
        /// Backquotes inside are doubled, so a`b becomes `a``b`; null gives an empty quoted name.
        /// </summary>
        public static string Quote(string name) => "`" + (name ?? string.Empty).Replace("`", "``") + "`";

        /// <summary>
        /// Appends an optional condition: empty gives nothing, and "Active=1" gives " AND
        /// Active=1".
        /// </summary>
        private static string And(string cond) => string.IsNullOrEmpty(cond) ? string.Empty : " AND " + cond;
        #endregion

        #region table
        /// <summary>
        /// One string per column, in column order; NULL becomes empty text.
        /// </summary>
        public static TList<string> Row(MySqlDataReader reader)
        {
            TList<string> row = new TList<string>();
            for (int i = 0; i < reader.FieldCount; i++)
                row.Add(TSqlMy.GetString(reader, i));
            return row;
        }

        /// <summary>
        /// Records the reason for the thread and returns false, so callers can end with return
        /// Fail(...).
        /// </summary>
        private bool Fail(string message)
        {
            LastError = message;
            return false;
        }

        /// <summary>
        /// Finds the first row whose key column (cond, or Code when cond is empty) equals cc, then
        /// compares the stored ppField text with the MD5 hex of pp, ignoring case. On success row
        /// holds the whole row as text. Each failure, thrown ones included, returns false with the
        /// reason in both resultMessage and LastError.
        /// </summary>
        public bool TableLogin(string tableName, string ppField, string cc, string pp, int select, string cond, string appSettings, bool revalidate, out TList<string> row, out string resultMessage)
        {
            row = null;
            resultMessage = string.Empty;
            try
            {
                using (MySqlDataReader reader = Read("SELECT * FROM " + Quote(tableName) + " WHERE " + Quote(string.IsNullOrEmpty(cond) ? "Code" : cond) + "=@cc LIMIT 1", Par("@cc", MySqlDbType.VarChar, cc)))
                {
                    if (!reader.Read())
                        return Fail(resultMessage = "User not found");
                    if (!string.Equals(Convert.ToString(reader[ppField]), Str.Hash(pp ?? string.Empty), StringComparison.OrdinalIgnoreCase))
                        return Fail(resultMessage = "Wrong password");
                    row = Row(reader);
                    return true;
                }
            }
            catch (Exception e) { return Fail(resultMessage = e.Message); }
        }

        /// <summary>
        /// Checks the retype before touching the database. The update must match both the Id and
        /// the stored hash of the old password, so a wrong old password or an unknown Id gives 0
        /// rows and is reported as Wrong password.
        /// </summary>
        public bool TableEditPassword(string tableName, string ppField, uint userId, string oldPp, string newPp, string retype, out string resultMessage)
        {
            resultMessage = string.Empty;
            if (newPp != retype)
                return Fail(resultMessage = "The new password and its retype differ");
            try
            {
                string pp = Quote(ppField);
                if (ExecuteString("UPDATE " + Quote(tableName) + " SET " + pp + "=md5(@npp) WHERE Id=@uid AND " + pp + "=md5(@opp)",
                        Par("@npp", MySqlDbType.VarChar, newPp), Par("@uid", MySqlDbType.UInt32, userId), Par("@opp", MySqlDbType.VarChar, oldPp)) == 0)
                    return Fail(resultMessage = "Wrong password");
                resultMessage = "Password changed";
                return true;
            }
            catch (Exception e) { return Fail(resultMessage = e.Message); }
        }

        /// <summary>UniqIndex holds, three bits each, the indexes of the parameters whose value must not be taken yet.</summary>
        private string Duplicate(string tableName, RequestParam[] pars, short uniqIndex, string uniqCond, uint id)
        {
            // Walks uniqIndex three bits at a time from the low end, each octal digit being an
            // index into pars: 10 (octal 12) checks pars[2] and then pars[1]. The loop stops at 0,
            // so a 0 digit is checked only when a higher digit follows, e.g. 8 (octal 10) checks
            // pars[0] and then pars[1].
            for (int index = uniqIndex; index != 0; index /= 8)
            {
                RequestParam par = pars[index % 8];
                // Empty values are not checked, so many rows may leave the field empty.
                if (TWebUtil.ParamEmpty[par.Type](par.Value))
                    continue;
                // Id<>@id skips the row being updated, and uniqCond narrows the search with AND.
                // The first value already in use ends the walk with "Duplicate.Name.Value".
                if (Scalar("SELECT Id FROM " + Quote(tableName) + " WHERE " + Quote(par.Name) + "=@v AND Id<>@id" + And(uniqCond) + " LIMIT 1",
                        new object[] { Par("@v", TWebUtil.SqlDataTypes[par.Type], TWebUtil.ParamValue[par.Type](par.Value)), Par("@id", MySqlDbType.UInt32, id) }) != null)
                    return "Duplicate." + par.Name + "." + par.Value;
            }
            return null;
        }

        /// <summary>
        /// Order: duplicate check, an insert of every parameter, then the ExecAfter hook chosen by
        /// execAfter (0 for none) and, for a nonzero userId, a log row "Id:&lt;new
        /// Id&gt;&lt;actInfo&gt;". In a thread transaction all of these share it. Failures return
        /// false with the reason in LastError.
        /// </summary>
        public bool TableNewRecord(string tableName, RequestParam[] pars, short uniqIndex, string uniqCond, bool unused, object unused2, byte execAfter, short execPar, uint userId, byte userType, byte actForm, string actInfo, object unused3, out uint Id, out string resultMessage)
        {
            Id = 0;
            resultMessage = string.Empty;
            try
            {
                // Id 0 is passed, so only a row whose Id is 0 is left out of the check.
                string duplicate = Duplicate(tableName, pars, uniqIndex, uniqCond, 0);
                if (duplicate != null)
                    return Fail(duplicate);
                TParam.SetArray(pars, pars.Length, 0, 0, out MySqlParameter[] par, out StringBuilder fields, out StringBuilder values);
                NonQuery("INSERT INTO " + Quote(tableName) + " (" + fields + ") VALUES (" + values + ")", par, out long lastId);
                // The 64-bit insert Id is cast to the uint Id.
                Id = (uint)lastId;
                if (execAfter != 0)
                    Program.ExecAfter[execAfter](this, pars, execPar, SqlTranType.Insert, Id);
                if (userId != 0)
                    CommitAction(userId, userType, actForm, (byte)SqlTranType.Insert, "Id:" + Id + actInfo);
                return true;
            }
            catch (Exception e) { return Fail(e.Message); }
        }

        /// <summary>
        /// Sets every parameter's column on the row whose field (Id when null) equals id; cond is
        /// appended as written, so it must begin with its own " AND ". 0 affected rows is reported
        /// as not found. On success resultMessage holds the count, e.g. "1", and the hook and log
        /// follow as in TableNewRecord.
        /// </summary>
        public bool TableUpdateRecord(string tableName, string field, uint id, string cond, RequestParam[] pars, short uniqIndex, string uniqCond, bool unused, object unused2, byte execAfter, short execPar, uint userId, byte userType, byte actForm, string actInfo, object unused3, out string resultMessage)
        {
            resultMessage = string.Empty;
            try
            {
                string duplicate = Duplicate(tableName, pars, uniqIndex, uniqCond, id);
                if (duplicate != null)
                    return Fail(resultMessage = duplicate);
                BuildPars(pars, 0, pars.Length, 0, out MySqlParameter[] par, out StringBuilder sb);
                // Example: field null, cond " AND Shop=2" and pars a, b give "UPDATE `t` SET
                // `a`=@a,`b`=@b WHERE `Id`=@Id AND Shop=2".
                int rows = NonQuery("UPDATE " + Quote(tableName) + " SET " + sb + " WHERE " + Quote(field ?? "Id") + "=@Id" + (cond ?? string.Empty),
                    par.Concat(new[] { Par("@Id", MySqlDbType.UInt32, id) }).ToArray(), out long _);
                if (rows == 0)
                    return Fail(resultMessage = "Record not found: Id " + id);
                if (execAfter != 0)
                    Program.ExecAfter[execAfter](this, pars, execPar, SqlTranType.Update, id);
                if (userId != 0)
                    CommitAction(userId, userType, actForm, (byte)SqlTranType.Update, "Id:" + id + actInfo);
                resultMessage = rows.ToString();
                return true;
            }
            catch (Exception e) { return Fail(resultMessage = e.Message); }
        }

        /// <summary>Adds an empty row to the transaction table; its Id is the new transaction's.</summary>
        public bool NewTran(string tableName, string actInfo, out uint Id, out string resultMessage)
        {
            Id = 0;
            resultMessage = string.Empty;
            try
            {
                // Nothing to bind, so values is null; every column takes its default, and the
                // auto-increment Id becomes the transaction number.
                NonQuery("INSERT INTO " + Quote(tableName) + " () VALUES ()", null, out long lastId);
                Id = (uint)lastId;
                return true;
            }
            catch (Exception e) { return Fail(resultMessage = e.Message); }
        }

        /// <summary>Writes the request's fields into the transaction row that NewTran made.</summary>
        public bool TablePushNewTrans(uint Id, string tableName, RequestParam[] pars, short uniqIndex, string uniqCond, bool unused, object unused2, short execPar, uint userId, byte userType, object unused3, out string resultMessage)
        {
            resultMessage = string.Empty;
            // No fields means nothing to write: the row keeps its defaults and true is returned.
            if (pars == null || pars.Length == 0)
                return true;
            // Updates by Id with no extra condition and no hook; a nonzero userId still logs the
            // update with form 0.
            return TableUpdateRecord(tableName, null, Id, null, pars, uniqIndex, uniqCond, false, null, 0, execPar, userId, userType, 0, null, null, out resultMessage);
        }

        public void CommitAction(uint userId, byte userType, byte actForm, byte actionId, string actionInfo)
        {
            // The five raw values bind by position to @uid, @ut, @fid, @aid and @inf through
            // Command's naming.
            ExecSql("INSERT INTO action_history (UserId,UserType,FormId,ActionId,ActionInfo) VALUES (@uid,@ut,@fid,@aid,@inf)", userId, userType, actForm, actionId, actionInfo);
        }

        public void CommitError(int id, string error)
        {
            // REPLACE keeps one error per Id: a later error for the same Id overwrites the earlier
            // one.
            ExecSql("REPLACE INTO upload_errors (Id,Error) VALUES (@id,@error)", id, error);
        }

        public bool SelectError(int id, out string error)
        {
            // False when there is no row for id or its Error is NULL.
            error = GetStr("SELECT Error FROM upload_errors WHERE Id=@id", Par("@id", MySqlDbType.Int32, id));
            return error != null;
        }

        /// <summary>Where an image of a table is kept: UploadPath/folder/database/table/id.ext</summary>
        public string PathToSingle(string saveFolder, string database, string imageTable, uint imageId, string fileName)
        {
            // Example: folder img, database shop, table items, Id 42 and file a.jpg give
            // img/shop/items/42.jpg under UploadPath; only the extension of fileName is kept, and
            // null parts count as empty.
            return InUploadPath(Path.Combine(saveFolder ?? string.Empty, database ?? string.Empty, imageTable ?? string.Empty, imageId + Path.GetExtension(fileName ?? string.Empty)));
        }

        /// <summary>The full path of path (a backslash also parts folders) under UploadPath; a path that leads out of it is refused.</summary>
        public string InUploadPath(string path)
        {
            // Backslashes become '/' before the path is resolved, so ..\x is treated the same as
            // ../x.
            string full = Path.GetFullPath(UploadPath + path.Replace('\\', '/'));
            // A path that resolves outside, such as "../other/x", no longer starts with UploadPath
            // and throws UnauthorizedAccessException.
            return full.StartsWith(UploadPath) ? full : throw new UnauthorizedAccessException("Access to the path '" + path + "' is denied.");
        }
        #endregion
    }
}
