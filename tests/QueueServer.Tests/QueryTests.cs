/*
 * Runs the query endpoints with SQL sent as base64 and checks the exact JSON each returns. Sql
 * prefixes one type byte. Type 0 answers nested JSON text with each row's fields joined by a tab,
 * and type 1 answers bare values. Each test makes products with unique codes so that rows from
 * other runs never match. Post's true argument matters: the same call without it is expected to
 * get 401.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static QueueServer.Tests.Server;

namespace QueueServer.Tests
{
    public class QueryTests
    {
        /// <summary>A request's Sql: the query type byte, then the statement, as base64.</summary>
        static string Sql(byte type, string statement) => Convert.ToBase64String(new[] { type }.Concat(Encoding.UTF8.GetBytes(statement)).ToArray());

        [Fact]
        public void QueriesAnswerRowsScalarsAndTheServersError()
        {
            string code = Unique("Q");
            uint id = Product(code, "Query me");
            // Type 0 answers an array holding one JSON text, which is itself an array of one
            // string per row with the fields joined by a tab.
            Assert.Equal($"[\"[\\\"{id}\\\\tQuery me\\\"]\"]", Post("query", "{\"Sql\":\"" + Sql(0, $"SELECT Id,Name FROM products WHERE Code='{code}'") + "\"}", true).Item2);
            // Type 1 answers the column values directly, one per row.
            Assert.Equal($"[\"{code}\"]", Post("query", "{\"Sql\":\"" + Sql(1, $"SELECT Code FROM products WHERE Code='{code}'") + "\"}", true).Item2);
            Assert.Equal((HttpStatusCode.OK, $"\"{id}\""), Post("queryscalar", "{\"Sql\":\"" + Sql(1, $"SELECT Id FROM products WHERE Code='{code}'") + "\"}", true));
            Assert.Equal($"[\"[\\\"{id}\\\",\\\"Query me\\\"]\"]", Post("queryrow", "{\"Sql\":\"" + Sql(0, $"SELECT Id,Name FROM products WHERE Code='{code}'") + "\"}", true).Item2);
            Assert.Equal("[\"[\\\"Query me\\\"]\"]", Post("querycol", "{\"Sql\":\"" + Sql(0, $"SELECT Name FROM products WHERE Code='{code}'") + "\"}", true).Item2);
            string queries = "{\"Sql\":\"" + Sql(1, $"SELECT Code FROM products WHERE Code='{code}';SELECT COUNT(*) FROM products WHERE Code='{code}'") + "\"}";
            // Two statements separated by ';' come back as an object keyed by statement index,
            // here the code and a count of 1.
            Assert.Equal($"{{\"0\":[\"{code}\"],\"1\":[\"1\"]}}", Post("queries", queries, true).Item2);
            Assert.Equal(HttpStatusCode.Unauthorized, Post("queries", queries).Item1);
            // An SQL error answers status 206 with the server's message as the only array element.
            Assert.Equal(((HttpStatusCode)206, "[\"Unknown column 'nope' in 'SELECT'\"]"), Post("query", "{\"Sql\":\"" + Sql(0, "SELECT nope FROM products") + "\"}", true));
        }

        [Fact]
        public void QueryParametersArriveTyped()
        {
            uint id = Product(Unique("P"), "Typed");
            // Parameter id has Type 1 and its value is sent as text; the query matches it against
            // the numeric Id.
            Assert.Equal("\"Typed\"", Post("queryscalar", "{\"Sql\":\"" + Sql(1, "SELECT Name FROM products WHERE Id=@id") + $"\",\"Pars\":[{{\"Name\":\"id\",\"Type\":1,\"Value\":\"{id}\"}}]}}", true).Item2);
        }

        [Fact]
        public void RequestQueriesAnswerTablesTheTopRowItsFirstColumnAndAScalar()
        {
            string code = Unique("T");
            Product(code, "Listed");
            string request = "{\"Sql\":\"" + Base64($"SELECT Code,Name FROM products WHERE Code='{code}'") + "\"}";
            // These four endpoints take plain base64 with no type byte. Each answers JSON text:
            // all tables, then the top row, then that row's first column, then the first value.
            Assert.Equal($"\"[[[\\\"{code}\\\",\\\"Listed\\\"]]]\"", Post("RequestQueryTables", request, true).Item2);
            Assert.Equal($"\"[\\\"{code}\\\",\\\"Listed\\\"]\"", Post("RequestQueryTop", request, true).Item2);
            Assert.Equal($"\"[\\\"{code}\\\"]\"", Post("RequestQueryTop1", request, true).Item2);
            Assert.Equal($"\"\\\"{code}\\\"\"", Post("RequestQueryScalar", request, true).Item2);
        }

        [Fact]
        public void QueryProgressReportsHowFarItRead()
        {
            string request = "{\"Sql\":\"" + Base64("SELECT seq FROM seq_1_to_300000") + "\",\"ProgressId\":41}";
            // The query runs on a background task while the loop polls progress id 41, until it
            // reads a value other than 0 or the query ends.
            Task<(HttpStatusCode, string)> query = Task.Run(() => Post("queryprogress", request, true));
            string seen = "0";
            while (!query.IsCompleted && seen == "0")
                seen = Post("PostGetData", "41").Item2.Trim('"');
            Assert.Equal(300000, JArray.Parse(query.Result.Item2).Count);
            // A progress value read mid-query has the form count/0, and after the query ends id 41
            // reads 0 again.
            Assert.Matches(@"^\d+/0$", seen);
            Assert.Equal("\"0\"", Post("PostGetData", "41").Item2);
        }

        [Fact]
        public void FieldLookups()
        {
            string code = Unique("F");
            uint id = Product(code, "Look");
            Assert.Equal(id.ToString(), Post("idfromfld", $"{{\"TableName\":\"products\",\"Field\":\"Code\",\"Value\":\"{code}\"}}").Item2);
            // A value that is not found gives 0, not an error.
            Assert.Equal("0", Post("IdFromField", "{\"TableName\":\"products\",\"Field\":\"Code\",\"Value\":\"none\"}").Item2);
            Assert.Equal("\"Look\"", Post("fldfromid", "{\"Sql\":\"" + Sql(1, "SELECT Name FROM products WHERE Id=" + id) + "\"}", true).Item2);
            Assert.Equal("\"Look\"", Post("GetField", $"{{\"TableName\":\"products\",\"Field\":\"Name\",\"Id\":{id}}}").Item2);
            Assert.Equal($"[\"{code}\",\"Look\"]", Post("GetFields", $"{{\"TableName\":\"products\",\"Fields\":\"Code,Name\",\"Id\":{id}}}").Item2);
            Assert.Equal($"[\"[\\\"{code}\\\\tLook\\\"]\"]", Post("fldsfromid", "{\"Sql\":\"" + Sql(0, "SELECT Code,Name FROM products WHERE Id=" + id) + "\"}", true).Item2);
            // checkexist answers 1 or 0 for the raw condition text.
            Assert.Equal("1", Post("checkexist", $"{{\"Table\":\"products\",\"Cond\":\"Code='{code}'\"}}").Item2);
            Assert.Equal("0", Post("checkexist", "{\"Table\":\"products\",\"Cond\":\"Code='none'\"}").Item2);
        }

        [Fact]
        public void NonQueryRunsEachStatementAndLogsIt()
        {
            string code = Unique("M");
            // Multiple 1 runs both statements with the same @c parameter. UserId and ActInfo make
            // an action_history row holding the code.
            string request = "{\"Sql\":\"" + Base64($"INSERT INTO depts (Code,Name) VALUES (@c,'A');UPDATE depts SET Name='B' WHERE Code=@c") +
                $"\",\"Multiple\":1,\"ExecPar\":255,\"Pars\":[{{\"Name\":\"c\",\"Type\":0,\"Value\":\"{code}\"}}],\"UserId\":1,\"ActInfo\":\"{code}\"}}";
            Assert.Equal(HttpStatusCode.Unauthorized, Post("nonquery", request).Item1);
            Assert.Equal("\"[0,1]\"", Post("nonquery", request, true).Item2);
            Assert.Equal("B", Conn.GetStr($"SELECT Name FROM depts WHERE Code='{code}'"));
            Assert.Equal(code, Conn.GetStr("SELECT ActionInfo FROM action_history ORDER BY Id DESC LIMIT 1"));
            // A failing statement returns text that names the missing table.
            Assert.Contains("nosuch", Post("nonquery", "{\"Sql\":\"" + Base64("DELETE FROM nosuch") + "\",\"ExecPar\":255,\"Pars\":[]}", true).Item2);
        }
    }
}
