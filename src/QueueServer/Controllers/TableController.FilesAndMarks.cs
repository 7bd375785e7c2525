/*
 * Exposes POST endpoints on the table controller for reading stored image files, polling a
 * progress record, stamping mark and check values on table rows, counting sub-accounts and
 * replacing a user's signatory list. Each action reads its request from the body, works through
 * the shared conn, and turns any exception into a response with ex.Result(), so a failure never
 * escapes the action. Table and column names come from the client and pass through SafeIdentifier
 * before being joined into SQL, while row values travel as parameters.
 */
using Jil;
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace QueueServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Builds the stored path from the request's folder, database, table, image id and file
        /// name, then returns the result of IsFile on that path, serialized as JSON.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> GetRetrieveFile()
        {
            try
            {
                var req = await Request.RequestJson<RequestRetrieveFile>();
                var fileName = conn.PathToSingle(req.SaveFolder, req.Database, req.ImageTable, req.ImageId, req.FileName);
                return Ok(JSON.Serialize(fileName.IsFile(), TWebUtil.JO));
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetFile()
        {
            try
            {
                var req = await Request.RequestJson<RequestRetrieveFile>();
                var fileName = conn.PathToSingle(req.SaveFolder, req.Database, req.ImageTable, req.ImageId, req.FileName);
                // A missing file is answered with a null body rather than an error.
                if (!File.Exists(fileName))
                    return Ok<object>(null);

                var data = fileName.FileCopyAllBytes();
                var size = data.GetImageSize();
                // The answer is a three-string array in a fixed order: width, height, then the
                // file bytes as Base64.
                return Ok(new[] { size.Width.ToString(), size.Height.ToString(), data.ToBase64String() });
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }
        /// <summary>
        /// The body is a bare integer id, not JSON; text that is not a number makes Convert.ToInt32
        /// throw, and the catch turns that into the error result.
        /// </summary>
        public async Task<IHttpActionResult> PostGetData()
        {
            try
            {
                var req = await Request.Content.ReadAsStringAsync();

                var id = Convert.ToInt32(req);
                var rec = TWebUtil.GetProgressRec(id);
                // With no record the reply is "0"; otherwise it is Index/MaxIndex, so Index 3 and
                // MaxIndex 10 give "3/10".
                return Ok(rec == null ? "0" : rec.Index + "/" + rec.MaxIndex);
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }
        /// <summary>
        /// Writes one Value and User into the named field and user column for every id in IdArr,
        /// reusing a single parameter array in which only Id changes between rows.
        /// </summary>
        public async Task<IHttpActionResult> PostMarkValue()
        {
            try
            {
                var req = await Request.RequestJson<RequestMarkValue>();
                var paramArr = new[]
                {
                    "Id".ToMySqlParameter(MySqlDbType.UInt32, 0),
                    "Value".ToMySqlParameter(MySqlDbType.Int16, req.Value),
                    "User".ToMySqlParameter(MySqlDbType.UInt32, req.User)
                };
                var sql = "UPDATE " + SafeIdentifier(req.TableName) + " SET " +
                    SafeIdentifier(req.Field) + "={Value}," + SafeIdentifier(req.UserField) + "={User} WHERE Id={Id}";
                // An empty IdArr runs no update and still returns a null body.
                foreach (var id in req.IdArr)
                {
                    paramArr[0].Value = id;
                    conn.Execute(sql, paramArr);
                }
                return Ok<object>(null);
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }
        public async Task<IHttpActionResult> PostMarkTime()
        {
            try
            {
                var req = await Request.RequestJson<RequestMarkTime>();
                // The time is taken once, so every row in this request gets the same stamp.
                var now = DateTime.Now.ToIntDate();
                var paramArr = new[]
                {
                    "Id".ToMySqlParameter(MySqlDbType.UInt32, 0),
                    "Checked".ToMySqlParameter(MySqlDbType.Int32, 0),
                    "User".ToMySqlParameter(MySqlDbType.UInt32, req.User)
                };
                var sql = "UPDATE " + SafeIdentifier(req.TableName) + " SET " +
                    SafeIdentifier(req.Field) + "={Checked}," + SafeIdentifier(req.UserField) + "={User} WHERE Id={Id}";
                foreach (var item in req.Items)
                {
                    paramArr[0].Value = item.Id;
                    // Checked equal to 1 stores the stamp; any other value clears the field to 0.
                    paramArr[1].Value = item.Checked == 1 ? now : 0;
                    conn.Execute(sql, paramArr);
                }
                // Replies with the number of items received, as a string.
                return Ok(JSON.Serialize(req.Items.Length + "", TWebUtil.JO));
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }

        public async Task<IHttpActionResult> PostCountSubAccts()
        {
            try
            {
                var req = await Request.RequestJson<RequestCountSubAccts>();
                // A Parent of 0 returns 0 without querying.
                if (req.Parent == 0)
                    return Ok(JSON.Serialize(0, TWebUtil.JO));

                // Counts children of Parent, leaving out any row whose Parent equals its own Id.
                var count = conn.GetVar(
                    "SELECT COUNT(Id) FROM " + SafeIdentifier(req.TableName) + " WHERE Parent<>Id AND Parent={Parent}",
                    "Parent".ToMySqlParameter(MySqlDbType.UInt32, req.Parent));
                return Ok(JSON.Serialize(Convert.ToInt32(count), TWebUtil.JO));
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }
        public async Task<IHttpActionResult> PostSaveSignatories()
        {
            try
            {
                var req = await Request.RequestJson<RequestSaveSignatories>();
                var paramUserId = "UserId".ToMySqlParameter(MySqlDbType.UInt32, req.UserId);
                var paramUserType = "UserType".ToMySqlParameter(MySqlDbType.UInt32, req.UserType);
                var paramActForm = "ActForm".ToMySqlParameter(MySqlDbType.UInt32, req.ActForm);
                var paramSeq = "Seq".ToMySqlParameter(MySqlDbType.Int16, 0);
                var paramName = "Name".ToMySqlParameter(MySqlDbType.VarChar, string.Empty);
                var paramPosition = "Position".ToMySqlParameter(MySqlDbType.VarChar, string.Empty);
                var paramSuffix = "Suffix".ToMySqlParameter(MySqlDbType.VarChar, string.Empty);
                var paramType = "Type".ToMySqlParameter(MySqlDbType.Int16, 0);

                // Deletes every existing signatory for this user, user type and form before
                // inserting, so the request replaces the whole list; an empty Data leaves none.
                conn.Execute("DELETE FROM tbl_signatory WHERE " +
                    "UserId=@UserId AND UserType=@UserType AND ActForm=@ActForm",
                    paramUserId, paramUserType, paramActForm);
                var data = req.Data;
                // Seq takes the array position, so the order sent by the client becomes the stored
                // order starting at 0.
                for (var index = 0; index < data.Length; index++)
                {
                    paramSeq.Value = index;
                    paramName.Value = data[index][0];
                    paramPosition.Value = data[index][1];
                    paramSuffix.Value = data[index][2];
                    // Each row must hold at least four entries, read in order as name, position,
                    // suffix and type.
                    paramType.Value = WConv.ToInt16(data[index][3]);
                    conn.Execute("INSERT INTO tbl_signatory " +
                        "SET UserId=@UserId,UserType=@UserType,ActForm=@ActForm," +
                        "Seq=@Seq,Name=@Name,Position=@Position,Suffix=@Suffix,Type=@Type",
                        paramUserId, paramUserType, paramActForm,
                        paramSeq, paramName, paramPosition,
                        paramSuffix, paramType);
                }
                return Ok<object>(null);
            }
            catch (Exception ex)
            {
                return ex.Result();
            }
        }

        private static string SafeIdentifier(string name)
        {
            // Allows only letters, digits, underscore, dot and dollar, with at least one
            // character; null becomes empty and fails, so "tbl_acct" passes while "tbl acct"
            // throws ArgumentException.
            if (!Regex.IsMatch(name ?? string.Empty, @"^[A-Za-z0-9_.$]+$"))
                throw new ArgumentException("Invalid identifier: " + name);
            return name;
        }
    }
}
