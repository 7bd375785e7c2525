using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using TLibs;

namespace TWebApi
{
    /// <summary>One statement parameter: Type indexes TWebUtil.SqlDataTypes, Value is its text.</summary>
    public class RequestParam
    {
        public string Name;
        public byte Type;
        public string Value;
    }

    /// <summary>The first byte of a request's Sql.</summary>
    public enum QueryType : byte
    {
        Rows = 0,
        Scalar = 1
    }

    public enum ActType : byte
    {
        Create = 1,
        Update = 2
    }

    public static class OpOver
    {
    }

    public class RequestQueryParam
    {
        [JsonProperty("Sql")] public byte[] SqlBytes;
        public RequestParam[] Pars;
        [JsonIgnore] public RequestSql Sql => new RequestSql(SqlBytes, Pars);
    }

    /// <summary>Sql holds the statements separated by ';'.</summary>
    public class RequestQueriesParam : RequestQueryParam { }

    public class RequestQueryColParam : RequestQueryParam { }

    public class RequestQueryScalarParam : RequestQueryParam { }

    public class RequestSearch
    {
        public string TableName;
        public string Field;
        public string Value;
        public string Operator;
        public byte[] Sql;
        public string OtherFields;
        public byte IsWhere;
        public string Cond;
        public MySqlParameter[] Pars;
    }

    public class RequestGet
    {
        public string TableName;
        public string Field;
        public byte IsWhere;
        public string Cond;
    }

    /// <summary>
    /// A request's Sql: its first byte is the QueryType, the rest the statement, run with the request's Pars.
    /// The queries answer false with the reason in LastError of the connection.
    /// </summary>
    public class RequestSql
    {
        private readonly byte[] bytes;
        private readonly RequestParam[] pars;

        public RequestSql(byte[] bytes, RequestParam[] pars)
        {
            this.bytes = bytes ?? new byte[0];
            this.pars = pars ?? new RequestParam[0];
        }

        public byte this[int index] => bytes[index];

        public string Text => bytes.Length < 2 ? string.Empty : Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1);

        private MySqlParameter[] Parameters => pars.Select(TConnection.Par).ToArray();

        private bool Rows(TConnection conn, string sql, bool firstOnly, out TList<string> rows)
        {
            rows = null;
            try
            {
                rows = new TList<string>();
                using (MySqlDataReader reader = conn.Read(sql, Parameters))
                    while (reader.Read())
                    {
                        rows.Add(this[0] == (byte)QueryType.Scalar ? TSqlMy.GetString(reader, 0) : string.Join(TConvert.S3N, TConnection.Row(reader)));
                        if (firstOnly)
                            break;
                    }
                return true;
            }
            catch (System.Exception e)
            {
                rows = null;
                conn.LastError = e.Message;
                return false;
            }
        }

        public bool Q(TConnection conn, out TList<string> rows, out string resultMessage)
        {
            bool ok = Rows(conn, Text, false, out rows);
            resultMessage = conn.LastError;
            return ok;
        }

        public bool QRow(TConnection conn, out TList<string> rows, out string resultMessage)
        {
            bool ok = Rows(conn, Text, true, out TList<string> first);
            rows = first == null ? null : new TList<string>();
            if (first != null && first.Count > 0)
                rows.AddRange(this[0] == (byte)QueryType.Scalar ? first : first[0].Split(TConvert.S3N[0]).ToList());
            resultMessage = conn.LastError;
            return ok;
        }

        public bool QCol(TConnection conn, out TList<string> rows)
        {
            rows = null;
            try
            {
                rows = new TList<string>();
                using (MySqlDataReader reader = conn.Read(Text, Parameters))
                    while (reader.Read())
                        rows.Add(TSqlMy.GetString(reader, 0));
                return true;
            }
            catch (System.Exception e)
            {
                rows = null;
                conn.LastError = e.Message;
                return false;
            }
        }

        public bool QScalar(TConnection conn, out string response)
        {
            try
            {
                response = TFunc.Str(conn.Scalar(Text, Parameters));
                return true;
            }
            catch (System.Exception e)
            {
                response = null;
                conn.LastError = e.Message;
                return false;
            }
        }

        /// <summary>Runs each statement; the answer holds the rows of each under its index.</summary>
        public bool Qs(TConnection conn, out TDictionary<int, TList<string>> rows, out string resultMessage)
        {
            rows = new TDictionary<int, TList<string>>();
            string[] statements = Text.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < statements.Length; i++)
            {
                if (!Rows(conn, statements[i], false, out TList<string> r))
                {
                    rows = null;
                    resultMessage = conn.LastError;
                    return false;
                }
                rows[i] = r;
            }
            resultMessage = string.Empty;
            return true;
        }
    }
}
