/*
 * Exercises the record endpoints that read and write table rows. Each test posts JSON that names
 * the table, fields and conditions, then checks the reply body, the status and the rows left in
 * the database. Status 206 carries a reason such as a wrong password or a missing record. Several
 * writes are checked through the newest action_history row. Unique and Product give each run its
 * own codes, and Product's parent argument sets up the rows that the link and count endpoints look
 * for.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static QueueServer.Tests.Server;

namespace QueueServer.Tests
{
    public class RecordTests
    {
        [Fact]
        public void LoginGivesTheUserRowOrTheReason()
        {
            // PpField names the password column, Cond the column matched against Cc, and Pp
            // carries the plain password; the reply row's second field is admin.
            var (status, body) = Post("login", "{\"TableName\":\"users\",\"PpField\":\"Password\",\"Cc\":\"admin\",\"Pp\":\"admin\",\"Cond\":\"Code\"}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("admin", JArray.Parse(body)[1].ToString());
            Assert.Equal(((HttpStatusCode)206, "[\"Wrong password\"]"), Post("login", "{\"TableName\":\"users\",\"PpField\":\"Password\",\"Cc\":\"admin\",\"Pp\":\"x\",\"Cond\":\"Code\"}"));
            Assert.Equal(((HttpStatusCode)206, "[\"User not found\"]"), Post("login", "{\"TableName\":\"users\",\"PpField\":\"Password\",\"Cc\":\"nobody\",\"Pp\":\"x\",\"Cond\":\"Code\"}"));
        }

        [Fact]
        public void ChangePasswordNeedsCredentialsAndTheOldPassword()
        {
            string code = Unique("u");
            // The old password is stored as md5 of its plain text.
            Conn.ExecSql("INSERT INTO users (Code, Password) VALUES (@c, md5('old'))", code);
            string id = Conn.GetStr("SELECT Id FROM users WHERE Code=@c", new MySql.Data.MySqlClient.MySqlParameter("@c", code));
            string change = "{\"TableName\":\"users\",\"PpField\":\"Password\",\"UserId\":" + id + ",\"OldPp\":\"old\",\"NewPp\":\"new\",\"Retype\":\"%\"}";
            // Order matters. Without credentials the call gets 401. A differing retype answers 200
            // with a message and leaves the password unchanged. The matching change succeeds once,
            // and repeating it then fails because old is no longer the password.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("changepassword", change.Replace("%", "new")).Item1);
            Assert.Equal((HttpStatusCode.OK, "\"The new password and its retype differ\""), Post("changepassword", change.Replace("%", "other"), true));
            Assert.Equal((HttpStatusCode.OK, "\"Password changed\""), Post("changepassword", change.Replace("%", "new"), true));
            Assert.Equal((HttpStatusCode.OK, "\"Wrong password\""), Post("changepassword", change.Replace("%", "new"), true));
            // Logging in with the new password proves the change was stored.
            Assert.Equal(HttpStatusCode.OK, Post("login", "{\"TableName\":\"users\",\"PpField\":\"Password\",\"Cc\":\"" + code + "\",\"Pp\":\"new\",\"Cond\":\"Code\"}").Item1);
        }

        [Fact]
        public void SearchesFindByIdCodeNeighbourAndPrefix()
        {
            string code = Unique("S");
            uint id = Product(code + "1", "Search one");
            Product(code + "2", "Search two");
            // searchid answers the id followed by the OtherFields values; a missing id gives 206
            // with Record not found.
            Assert.Equal((HttpStatusCode.OK, $"[\"{id}\",\"{code}1\"]"), Post("searchid", $"{{\"TableName\":\"products\",\"Id\":{id},\"OtherFields\":\"Code\"}}"));
            Assert.Equal(((HttpStatusCode)206, "[\"Record not found\"]"), Post("searchid", "{\"TableName\":\"products\",\"Id\":999999,\"OtherFields\":\"Code\"}"));
            Assert.Equal((HttpStatusCode.OK, $"[\"{id}\",\"Search one\"]"), Post("searchcode", $"{{\"TableName\":\"products\",\"Code\":\"{code}1\",\"OtherFields\":\"Name\"}}"));
            // With codes ending in 1 and 2, searchnext with > from the first finds the second, and
            // progress with < from the second finds the first.
            Assert.Equal($"{code}2", JArray.Parse(Post("searchnext", $"{{\"TableName\":\"products\",\"Code\":\"{code}1\",\"OtherFields\":\"Code\",\"Operator\":\">\"}}").Item2)[1].ToString());
            Assert.Equal($"{code}1", JArray.Parse(Post("progress", $"{{\"TableName\":\"products\",\"Code\":\"{code}2\",\"OtherFields\":\"Code\",\"Operator\":\"<\"}}").Item2)[1].ToString());
            // An unknown operator answers 200 with the message here, whereas TableSearch below
            // answers 400 for the same case.
            Assert.Equal((HttpStatusCode.OK, "[\"Unknown operator: !\"]"), Post("searchnext", "{\"TableName\":\"products\",\"Code\":\"x\",\"Operator\":\"!\"}"));
            // searchlike returns one string per matching row, with the fields joined by a tab.
            Assert.Equal($"[\"{code}1\\tSearch one\",\"{code}2\\tSearch two\"]", Post("searchlike", $"{{\"TableName\":\"products\",\"Field\":\"Code\",\"Value\":\"{code}\",\"Sql\":\"{Base64("SELECT Code,Name FROM products")}\"}}").Item2);
        }

        [Fact]
        public void TableSearchesLookupsAndInsertOrUpdateFindTheirRows()
        {
            string code = Unique("W");
            uint first = Product(code + "1", code + " one"), second = Product(code + "2", code + " two");
            string sql = Base64("select Code,Name from products");
            // The Code field carries the first row's Id. With > and the LIKE condition, the next
            // row returned is the second product.
            Assert.Equal($"\"[\\\"{code}2\\\",\\\"{code} two\\\"]\"", Post("TableSearchNext", $"{{\"TableName\":\"products\",\"Code\":\"{first}\",\"Operator\":\">\",\"Cond\":\"Code LIKE '{code}%'\",\"Sql\":\"{sql}\"}}", true).Item2);
            Assert.Equal($"[[\"{code}1\",\"{code} one\"],[\"{code}2\",\"{code} two\"]]", Post("TableSearchLike", $"{{\"TableName\":\"products\",\"Field\":\"Name\",\"Value\":\"{code}\",\"Sql\":\"{sql}\"}}", true).Item2);
            Assert.Equal("[]", Post("TableSearchLike", $"{{\"TableName\":\"products\",\"Field\":\"Name\",\"Value\":\"{code}x\",\"Sql\":\"{sql}\"}}", true).Item2);
            string search = $"{{\"TableName\":\"products\",\"Field\":\"Code\",\"Value\":\"{code}2\",\"Operator\":\"=\",\"Sql\":\"{Base64("FROM")}\",\"OtherFields\":\"Name\"}}";
            // TableSearch with = on Code answers the OtherFields value followed by the id.
            Assert.Equal($"\"[\\\"{code} two\\\",\\\"{second}\\\"]\"", Post("TableSearch", search, true).Item2);
            Assert.Equal((HttpStatusCode.BadRequest, "{\"Message\":\"Unknown operator: !\"}"), Post("TableSearch", search.Replace("\"=\"", "\"!\""), true));
            Assert.Equal($"[[\"{code} two\"]]", Post("TableGet", $"{{\"TableName\":\"products\",\"Field\":\"Name\",\"Cond\":\"Id={second}\"}}", true).Item2);
            // Cond Id=0 matches nothing and gives an empty array; IsWhere 2 puts the id before the
            // field.
            Assert.Equal("[]", Post("TableGet", "{\"TableName\":\"products\",\"Field\":\"Name\",\"Cond\":\"Id=0\"}", true).Item2);
            Assert.Equal($"[[\"{second}\",\"{code} two\"]]", Post("TableGet", $"{{\"TableName\":\"products\",\"Field\":\"Name\",\"IsWhere\":2,\"Cond\":\"Id={second}\"}}", true).Item2);
            // A second InsertOrUpdate with the same name returns the same id, and AutoCode fills
            // CodeBar with 13 digits.
            string id = Post("InsertOrUpdate", $"{{\"TableName\":\"depts\",\"Name\":\"{code}\",\"AutoCode\":true}}").Item2;
            Assert.Equal(id, Post("InsertOrUpdate", $"{{\"TableName\":\"depts\",\"Name\":\"{code}\",\"AutoCode\":true}}").Item2);
            Assert.Matches("^[0-9]{13}$", Conn.GetStr("SELECT CodeBar FROM depts WHERE Id=" + id.Trim('"')));
        }

        [Fact]
        public void NewRecordInsertsLogsAndRefusesADuplicate()
        {
            string code = Unique("N");
            // ActInfo begins with a space, so with key 42 the logged text reads "Id:42 code".
            string record = $"{{\"TableName\":\"products\",\"Pars\":[{{\"Name\":\"Code\",\"Type\":0,\"Value\":\"{code}\"}},{{\"Name\":\"Name\",\"Type\":0,\"Value\":\"{code}\"}}],\"UniqIndex\":8,\"UserId\":1,\"ActInfo\":\" {code}\"}}";
            JObject made = JObject.Parse(Post("newrecord", record, true).Item2);
            Assert.Equal(code, Conn.GetStr("SELECT Code FROM products WHERE Id=" + made["Key"]));
            Assert.Equal("Id:" + made["Key"] + " " + code, Conn.GetStr("SELECT ActionInfo FROM action_history ORDER BY Id DESC LIMIT 1"));
            // Inserting the same code again answers Key 0 with the reason Duplicate.Code.<code>.
            Assert.Equal($"{{\"Key\":0,\"Value\":\"Duplicate.Code.{code}\"}}", Post("newrecord", record, true).Item2);
            // RecordCreate given a UniqCond answers only the reason string.
            Assert.Equal($"\"Duplicate.Code.{code}\"", Post("RecordCreate", record.Replace("\"UniqIndex\":8", "\"UniqIndex\":8,\"UniqCond\":\"1\""), true).Item2);
        }

        [Fact]
        public void RecordCreateInsertsAnActiveRowWithItsActionText()
        {
            string code = Unique("C");
            // RecordCreate answers the new id as a quoted string and sets ActiveFlag to 1; the log
            // text ends with "Id=<id>. created".
            string id = Post("RecordCreate", $"{{\"TableName\":\"products\",\"Pars\":[{{\"Name\":\"Code\",\"Type\":0,\"Value\":\"{code}\"}}],\"ExecPar\":255,\"UserId\":1,\"ActInfo\":\"created\"}}", true).Item2.Trim('"');
            Assert.Equal("1", Conn.GetStr("SELECT ActiveFlag FROM products WHERE Id=" + id + " AND Code='" + code + "'"));
            Assert.EndsWith("Id=" + id + ". created", Conn.GetStr("SELECT ActionInfo FROM action_history ORDER BY Id DESC LIMIT 1"));
        }

        [Fact]
        public void UpdatesChangeTheRowOrSayItIsMissing()
        {
            uint id = Product(Unique("U"), "Before");
            // updaterecord answers "1" when the row exists and names the missing Id otherwise.
            Assert.Equal("\"1\"", Post("updaterecord", $"{{\"TableName\":\"products\",\"Id\":{id},\"Pars\":[{{\"Name\":\"Name\",\"Type\":0,\"Value\":\"After\"}}]}}", true).Item2);
            Assert.Equal("After", Conn.GetStr("SELECT Name FROM products WHERE Id=" + id));
            Assert.Equal("\"Record not found: Id 999999\"", Post("updaterecord", "{\"TableName\":\"products\",\"Id\":999999,\"Pars\":[{\"Name\":\"Name\",\"Type\":0,\"Value\":\"x\"}]}", true).Item2);
            // Price is sent with Type 3 as the text 2.50 and reads back as 2.50.
            Post("updatefield", $"{{\"TableName\":\"products\",\"Id\":{id},\"Par\":{{\"Name\":\"Price\",\"Type\":3,\"Value\":\"2.50\"}}}}", true);
            Assert.Equal("2.50", Conn.GetStr("SELECT Price FROM products WHERE Id=" + id));
            Assert.Equal("\"1\"", Post("RecordUpdate", $"{{\"TableName\":\"products\",\"Id\":{id},\"ExecPar\":255,\"Pars\":[{{\"Name\":\"Name\",\"Type\":0,\"Value\":\"Renamed\"}}]}}", true).Item2);
            Assert.Equal("Renamed", Conn.GetStr("SELECT Name FROM products WHERE Id=" + id));
            // columnField 5 applied to ListId stores -5 in Mark.
            Assert.Equal(HttpStatusCode.OK, Post("RecordUpdateField", $"{{\"TableName\":\"products\",\"Field\":\"Mark\",\"columnField\":5,\"ListId\":\"{id}\"}}", true).Item1);
            Assert.Equal("-5", Conn.GetStr("SELECT Mark FROM products WHERE Id=" + id));
            Assert.Equal(HttpStatusCode.OK, Post("updatefields", $"{{\"TableName\":\"products\",\"Id\":{id},\"Pars\":[{{\"Name\":\"Name\",\"Type\":0,\"Value\":\"Both\"}},{{\"Name\":\"Price\",\"Type\":3,\"Value\":\"3.75\"}}]}}", true).Item1);
            Assert.Equal("Both 3.75", Conn.GetStr("SELECT CONCAT(Name,' ',Price) FROM products WHERE Id=" + id));
        }

        [Theory]
        [InlineData("products.tran_lines")]
        [InlineData("tran_lines")]
        public void DeleteRefusesAReferencedRecord(string tranTables)
        {
            // The theory runs twice, with TranTables either prefixed by the table name and a dot
            // or bare. Both forms must find the tran_lines reference, refuse to delete the used
            // product, and delete the free one.
            uint used = Product(Unique("D"), "Used"), free = Product(Unique("D"), "Free");
            Conn.ExecSql("INSERT INTO tran_lines (TranId, ProductId) VALUES (1, @p)", used);
            string delete = "{\"TableName\":\"products\",\"TranTables\":\"" + tranTables + "\",\"TranCond\":\"ProductId\",\"Id\":%,\"UserId\":1}";
            Assert.Contains("tran_lines", Post("deleterecord", delete.Replace("%", used.ToString()), true).Item2);
            Assert.Equal("\"1\"", Post("deleterecord", delete.Replace("%", free.ToString()), true).Item2);
            Assert.Null(Conn.GetStr("SELECT Id FROM products WHERE Id=" + free));
            Assert.NotNull(Conn.GetStr("SELECT Id FROM products WHERE Id=" + used));
        }

        [Fact]
        public void TransactionNumbersAreHandedOutOnce()
        {
            // A random number keeps reruns apart; a second newtranid with the same number answers
            // 422.
            int no = new System.Random().Next(100000, 900000);
            string tranId = $"{{\"TranTable\":\"trans\",\"TranType\":1,\"TranField\":\"TranNo\",\"TranNo\":{no},\"StationField\":\"\",\"User\":1}}";
            Assert.Equal(HttpStatusCode.OK, Post("newtranid", tranId, true).Item1);
            Assert.Equal((HttpStatusCode)422, Post("newtranid", tranId, true).Item1);
            string tranNo = "{\"TranTable\":\"trans\",\"TranType\":7,\"TranField\":\"TranNo\",\"StationField\":\"StationId\",\"StationId\":3,\"User\":1}";
            // newtranno answers a number for station 3. After a row with that number is inserted,
            // the next call answers one more, so 5 would be followed by 6.
            string first = Post("newtranno", tranNo, true).Item2;
            Conn.ExecSql("INSERT INTO trans (TranNo, StationId) VALUES (@n, 3)", first.Trim('"'));
            Assert.Equal((int.Parse(first.Trim('"')) + 1).ToString(), Post("newtranno", tranNo, true).Item2.Trim('"'));
            // tranexist inserts the row and answers its key; a missing table answers an error that
            // names it.
            JObject made = JObject.Parse(Post("tranexist", "{\"TableName\":\"trans\",\"Pars\":[{\"Name\":\"Code\",\"Type\":0,\"Value\":\"T1\"}]}", true).Item2);
            Assert.Equal("T1", Conn.GetStr("SELECT Code FROM trans WHERE Id=" + made["Key"]));
            Assert.Contains("nosuch", Post("tranexist", "{\"TableName\":\"nosuch\"}", true).Item2);
        }

        [Fact]
        public void TranExistAnswersWhyItCouldNotWriteTheTransaction()
        {
            string code = Unique("T"), tran = "{\"TableName\":\"trans\",\"UniqIndex\":8,\"Pars\":[{\"Name\":\"Code\",\"Type\":0,\"Value\":\"" + code + "\"},{\"Name\":\"Name\",\"Type\":0,\"Value\":\"" + code + "\"}]}";
            Assert.Equal(HttpStatusCode.Unauthorized, Post("tranexist", tran).Item1);
            // The first call writes the row and answers Value 1; the same code again answers the
            // duplicate reason.
            Assert.Equal("1", JObject.Parse(Post("tranexist", tran, true).Item2)["Value"].ToString());
            Assert.Equal("Duplicate.Code." + code, JObject.Parse(Post("tranexist", tran, true).Item2)["Value"].ToString());
        }

        [Fact]
        public void TranLinkNamesTheTableThatHoldsTheRecord()
        {
            uint parent = Product(Unique("L"), "Parent");
            uint child = Product(Unique("L"), "Child", parent);
            // The child's Parent equals parent, so the child is found and answers the name
            // Products mapped from products. The parent itself has no such link and answers null.
            string link = "{\"Field\":\"Parent\",\"TranTables\":\"products:Products\",\"Cond\":\"= " + parent + " AND\",\"Id\":%}";
            Assert.Equal("\"\\\"Products\\\"\"", Post("RequestTranLink", link.Replace("%", child.ToString())).Item2);
            Assert.Equal("null", Post("RequestTranLink", link.Replace("%", parent.ToString())).Item2);
        }

        [Fact]
        public void SignatoriesComeBackAsSaved()
        {
            // Each row is name, position, heading and width; the width goes in as the string "80"
            // and comes back as the number 80.
            Assert.Equal(HttpStatusCode.OK, Post("savesignatories", "{\"UserId\":77,\"UserType\":1,\"ActForm\":3,\"Data\":[[\"Ann\",\"Manager\",\"Jr.\",\"120\"],[\"Bo\",\"Cashier\",\"\",\"80\"]]}", true).Item1);
            JArray rows = JArray.Parse(JToken.Parse(Post("getsignatories", "{\"UserId\":77,\"UserType\":1,\"ActForm\":3}").Item2).ToString());
            Assert.Equal("[\"Bo\",\"Cashier\",\"\",80]", new JArray(rows[1]["Name"], rows[1]["Position"], rows[1]["Heading"], rows[1]["Width"]).ToString(Newtonsoft.Json.Formatting.None));
            // A user with nothing saved gets an empty array as a JSON string.
            Assert.Equal("\"[]\"", Post("getsignatories", "{\"UserId\":78,\"UserType\":1,\"ActForm\":3}").Item2);
        }

        [Fact]
        public void MarksFillTheirNamedParameters()
        {
            uint parent = Product(Unique("M"), "parent"), child = Product(Unique("M"), "child", parent);
            // markvalue sets Field to Value and UserField to User for each id in IdArr.
            Assert.Equal(HttpStatusCode.OK, Post("markvalue", $"{{\"TableName\":\"products\",\"Field\":\"Mark\",\"Value\":3,\"UserField\":\"MarkUser\",\"User\":5,\"IdArr\":[{child}]}}", true).Item1);
            Assert.Equal("3 5", Conn.GetStr($"SELECT CONCAT(Mark,' ',MarkUser) FROM products WHERE Id={child}"));
            // marktime stamps Field with today's date and UserField with the user for checked
            // items; the reply is a doubly quoted 1.
            Assert.Equal("\"\\\"1\\\"\"", Post("marktime", $"{{\"TableName\":\"products\",\"Field\":\"LastChangeDate\",\"UserField\":\"MarkUser\",\"User\":6,\"Items\":[{{\"Id\":{child},\"Checked\":1}}]}}", true).Item2);
            Assert.Equal(System.DateTime.Today.ToString("yyyyMMdd") + " 6", Conn.GetStr($"SELECT CONCAT(DATE_FORMAT(LastChangeDate,'%Y%m%d'),' ',MarkUser) FROM products WHERE Id={child}"));
            // The one child under parent gives a count of 1.
            Assert.Equal("\"1\"", Post("countsubaccts", $"{{\"TableName\":\"products\",\"Parent\":{parent}}}").Item2);
        }

        [Fact]
        public void NewCodeIsTheNextFreeOneAndCountsStartAtAParent()
        {
            string prefix = Unique("K");
            Product(prefix + "007", "Seven");
            // With <prefix>007 already present and 3 digits, the next free code is <prefix>008.
            Assert.Equal($"\"\\\"{prefix}008\\\"\"", Post("newcode", $"{{\"TableName\":\"products\",\"Prefix\":\"{prefix}\",\"Digits\":3,\"Cond\":\"Code\"}}").Item2);
            Assert.Contains("nosuch", Post("newcode", $"{{\"TableName\":\"nosuch\",\"Prefix\":\"{prefix}\",\"Digits\":3,\"Cond\":\"Code\"}}").Item2);
            // Parent 0 is expected to count 0.
            Assert.Equal("\"0\"", Post("countsubaccts", "{\"TableName\":\"products\",\"Parent\":0}").Item2);
        }
    }
}
