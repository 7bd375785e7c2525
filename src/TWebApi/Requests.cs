using System;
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

        /// <summary>A row as one text: the first field for a Scalar query, else the fields joined by TConvert.S3N.</summary>
        private string Line(MySqlDataReader reader) => this[0] == (byte)QueryType.Scalar ? TSqlMy.GetString(reader, 0) : string.Join(TConvert.S3N, TConnection.Row(reader));

        /// <summary>The texts that item makes of each row (of the first only when firstOnly); null on an error.</summary>
        private TList<string> Rows(TConnection conn, string sql, Func<MySqlDataReader, IEnumerable<string>> item, bool firstOnly)
        {
            try
            {
                TList<string> rows = new TList<string>();
                using (MySqlDataReader reader = conn.Read(sql, Parameters))
                    while (reader.Read())
                    {
                        rows.AddRange(item(reader));
                        if (firstOnly)
                            break;
                    }
                return rows;
            }
            catch (Exception e)
            {
                conn.LastError = e.Message;
                return null;
            }
        }

        public bool Q(TConnection conn, out TList<string> rows, out string resultMessage)
        {
            rows = Rows(conn, Text, r => new[] { Line(r) }, false);
            resultMessage = conn.LastError;
            return rows != null;
        }

        public bool QRow(TConnection conn, out TList<string> rows, out string resultMessage)
        {
            rows = Rows(conn, Text, r => this[0] == (byte)QueryType.Scalar ? new[] { TSqlMy.GetString(r, 0) } : (IEnumerable<string>)TConnection.Row(r), true);
            resultMessage = conn.LastError;
            return rows != null;
        }

        public bool QCol(TConnection conn, out TList<string> rows)
        {
            rows = Rows(conn, Text, r => new[] { TSqlMy.GetString(r, 0) }, false);
            return rows != null;
        }

        public bool QScalar(TConnection conn, out string response)
        {
            try
            {
                response = TFunc.Str(conn.Scalar(Text, Parameters));
                return true;
            }
            catch (Exception e)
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
            string[] statements = Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < statements.Length; i++)
            {
                TList<string> r = Rows(conn, statements[i], reader => new[] { Line(reader) }, false);
                if (r == null)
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
