/*
 * Exposes the api/Table HTTP endpoints that read and write database tables through one static
 * TConnection shared by every request. Most handlers follow the same path. GetSimpleRequestInput
 * deserializes the body into a request type, and a Begin call on conn must return 0 to open a
 * table-read or read-write transaction. The TConnection or TGet call then runs, and
 * conn.TableUnlock releases the table on every path that began. Write handlers call conn.Commit
 * and read handlers never do. Several routes only delegate to helpers such as RecordExist, Upload
 * or PostMarkValue and add nothing of their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using TWebApi;

namespace QueueServer.Controllers
{
    [RoutePrefix("api/Table")]
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Static, so one connection object serves every request on every controller instance.
        /// Handlers bracket each use with BeginTransTableRead or BeginTransReadWrite and release it
        /// with TableUnlock before answering.
        /// </summary>
        static readonly TLibs.TConnection conn = new TLibs.TConnection();
        /// <summary>
        /// Static map from int keys to strings, shared by every request; the concurrent type lets
        /// threads of different requests read and write it without an external lock.
        /// </summary>
        static ConcurrentDictionary<int,string> SqlDefVersion = new ConcurrentDictionary<int,string>();

        #region RequestType
        /// <summary>
        /// Body of the login route; its fields go to conn.TableLogin in this order: TableName,
        /// PpField, Cc, Pp, Select, Cond, AppSettings and Revalidate.
        /// </summary>
        public class RequestLoginData
        {
            public string Cc;
            public string Pp;
            public string TableName;
            public string PpField;
            public int Select;
            public string Cond;
            public string AppSettings;
            public bool Revalidate;
        }
        /// <summary>
        /// Body of searchid. Sql is the receiver of the TGet extension, which together with
        /// TableName yields the object whose SearchId runs; Id picks the row, while OtherFields,
        /// Cond and Pars pass through unchanged.
        /// </summary>
        public class RequestSearchId
        {
            public string TableName;
            public uint Id;
            public byte[] Sql;
            public string OtherFields;
            public string Cond;
            /// <summary>
            /// MySqlParameter values from the MySql client library, handed to the search together
            /// with Cond.
            /// </summary>
            public MySql.Data.MySqlClient.MySqlParameter[] Pars;
        }
        /// <summary>
        /// Body of searchcode: the same shape as RequestSearchId, but keyed by the string Code
        /// instead of a numeric Id.
        /// </summary>
        public class RequestSearchCode
        {
            public string TableName;
            public string Code;
            public byte[] Sql;
            public string OtherFields;
            public string Cond;
            public MySql.Data.MySqlClient.MySqlParameter[] Pars;
        }
        /// <summary>
        /// Body of searchnext and progress; Operator reaches SearchNext between the fixed true
        /// argument and Cond.
        /// </summary>
        public class RequestSearchNext
        {
            public string TableName;
            public string Code;
            public byte[] Sql;
            public string OtherFields;
            public string Operator;
            public string Cond;
            public MySql.Data.MySqlClient.MySqlParameter[] Pars;
        }
        /// <summary>
        /// Body of searchlike and idname. Field and Value are handed to SearchLike, and IsWhere is
        /// a byte passed straight through.
        /// </summary>
        public class RequestSearchLike
        {
            public string TableName;
            public string Field;
            public string Value;
            public byte[] Sql;
            public string OtherFields;
            public byte IsWhere;
            public string Cond;
            public MySql.Data.MySqlClient.MySqlParameter[] Pars;
        }
        /// <summary>
        /// Body of changepassword; every field goes to conn.TableEditPassword in declaration order,
        /// OldPp, NewPp and Retype included.
        /// </summary>
        public class RequestChangePassword
        {
            public string TableName;
            public string PpField;
            public uint UserId;
            public string OldPp;
            public string NewPp;
            public string Retype;
        }
        /// <summary>
        /// Body of newrecord, also read by tranexist and the private NewTran helper. Those two use
        /// TableName, Pars, UniqIndex, UniqCond, ExecPar, UserId, UserType and ActInfo, but not
        /// ExecAfter or ActForm.
        /// </summary>
        public class RequestNewRecord
        {
            public string TableName;
            public RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }
        /// <summary>
        /// Body of updaterecord: the new-record fields plus Field, Id and Cond, which
        /// TableUpdateRecord receives ahead of Pars.
        /// </summary>
        public class RequestUpdateRecord
        {
            public string TableName;
            public string Field;
            public uint Id;
            public string Cond;
            public RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }
        public partial class RequestUpdateField
        {
            public string TableName;
            public uint Id;
            /// <summary>
            /// Holds one RequestParam, where RequestUpdateFields below holds an array of them for
            /// the same TableName and Id.
            /// </summary>
            public RequestParam Par;
        }
        public partial class RequestUpdateFields
        {
            public string TableName;
            public uint Id;
            public RequestParam[] Pars;
        }

        #endregion

        #region ActionResult

        //GET: api/Table/company
        [HttpGet, Route("company")]
        public async Task<IHttpActionResult> Company()
        {
            // Answers with a fixed one-element list holding "company" and never touches the
            // connection.
            List<string> s = new List<string>();
            s.Add("company");
            return Ok<List<string>>(s);
        }

        //POST: api/Table/login
        [HttpPost]
        [Route("login")]
        public async Task<IHttpActionResult> Login()
        {
            // Deserializes the body into RequestLoginData; true is passed as the second argument
            // here and in every handler except idname.
            if (this.GetSimpleRequestInput(out RequestLoginData requestParam, true, out string errorMessage))
            {
                // Opens a table-read transaction. A nonzero status means it was not opened, so the
                // table is neither used nor unlocked and errMess goes back to the caller.
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // When TableLogin reports failure or yields no row, Clear runs, and its out
                    // parameter replaces resultMessage with the text Clear produces.
                    if (!conn.TableLogin(requestParam.TableName, requestParam.PpField, requestParam.Cc, requestParam.Pp, requestParam.Select, requestParam.Cond, requestParam.AppSettings, requestParam.Revalidate, out TLibs.TList<string> row, out string resultMessage) || row == null)
                        conn.Clear(out resultMessage);
                    // Unlocks before the response is chosen, so both the row path and the message
                    // path leave the table released.
                    conn.TableUnlock();
                    // The response depends on row alone, not on the returned flag. A null row
                    // sends the message as a one-element list through PartialContent; otherwise
                    // the row itself goes out with Ok.
                    if (row == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    return Ok<TLibs.TList<string>>(row);
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            // Input failure. A non-empty errorMessage is returned as a plain string rather than a
            // list, and an empty one yields 404 echoing whatever deserialization left in
            // requestParam.
            if (!string.IsNullOrEmpty(errorMessage))
                return PartialContent<string>(errorMessage);
            return Content(System.Net.HttpStatusCode.NotFound, requestParam);
        }

        //POST: api/Table/searchid
        [HttpPost]
        [Route("searchid")]
        public async Task<IHttpActionResult> SearchId()
        {
            if (this.GetSimpleRequestInput(out RequestSearchId requestParam, true, out string errorMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // TGet is applied to the raw Sql bytes with postDate true and the table name,
                    // and SearchId runs on its result with checkLock true. A false return or a
                    // null rowQuery sends control to Clear for the message.
                    if (!requestParam.Sql.TGet(postDate: true, tableName: requestParam.TableName).SearchId(checkLock: true, requestParam.Id, requestParam.OtherFields, true, requestParam.Cond, requestParam.Pars, out TLibs.TList<string> rowQuery, out string resultMessage) || rowQuery == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rowQuery == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    return Ok<TLibs.TList<string>>(rowQuery);
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            else
            {
                // Same input-failure handling as login: a non-empty message goes back as a string,
                // otherwise 404.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return PartialContent<string>(errorMessage);
                }
                else
                    return Content(System.Net.HttpStatusCode.NotFound, requestParam);
            }
        }

        //POST: api/Table/searchcode
        [HttpPost]
        [Route("searchcode")]
        public async Task<IHttpActionResult> SearchCode()
        {
            if (this.GetSimpleRequestInput(out RequestSearchCode requestParam, true, out string errorMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // Same flow as searchid, but the lookup matches on Code rather than Id.
                    if (!requestParam.Sql.TGet(postDate: true, tableName: requestParam.TableName).SearchCode(checkLock: true, requestParam.Code, requestParam.OtherFields,true, requestParam.Cond, requestParam.Pars, out TLibs.TList<string> rowQuery, out string resultMessage) || rowQuery == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rowQuery == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (rowQuery != null)
                    {
                        return Ok<TLibs.TList<string>>(rowQuery);
                    }
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return PartialContent<string>(errorMessage);
                }
                else
                    return Content(System.Net.HttpStatusCode.NotFound, requestParam);
            }
            return InternalServerError();
        }

        //POST: api/Table/searchnext
        [HttpPost]
        [Route("searchnext")]
        public async Task<IHttpActionResult> SearchNext()
        {
            if (this.GetSimpleRequestInput(out RequestSearchNext requestParam, true, out string errorMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // Operator is passed to SearchNext between the fixed true flag and Cond; the
                    // rest of the call matches searchid.
                    if (!requestParam.Sql.TGet(postDate: true, tableName: requestParam.TableName).SearchNext(checkLock: true, requestParam.Code, requestParam.OtherFields, true, requestParam.Operator, requestParam.Cond, requestParam.Pars, out TLibs.TList<string> rowQuery, out string resultMessage) || rowQuery == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    // Unlike searchid, a null rowQuery is answered through Ok, so a failed lookup
                    // comes back as a successful one-element message list.
                    if (rowQuery == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return Ok<List<string>>(s);
                    }
                    return Ok<TLibs.TList<string>>(rowQuery);
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            else if (!string.IsNullOrEmpty(errorMessage))
            {
                return PartialContent<string>(errorMessage);
            }
            return InternalServerError();
        }

        //POST: api/Table/searchlike
        [HttpPost]
        [Route("searchlike")]
        public async Task<IHttpActionResult> SearchLike()
        {
            if (this.GetSimpleRequestInput(out RequestSearchLike requestParam, true, out string errorMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // IsWhere reaches SearchLike as a byte alongside Field and Value; TGet and
                    // checkLock are set as in the other search routes.
                    if (!requestParam.Sql.TGet(postDate:true,tableName: requestParam.TableName).SearchLike(checkLock:true,requestParam.Field, requestParam.Value, requestParam.OtherFields,requestParam.IsWhere, requestParam.Cond, requestParam.Pars, out TLibs.TList<string> rowQuery, out string resultMessage) || rowQuery == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rowQuery == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (rowQuery != null)
                    {
                        return Ok<TLibs.TList<string>>(rowQuery);
                    }
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return PartialContent<string>(errorMessage);
                }
                else
                    return Content(System.Net.HttpStatusCode.NotFound, requestParam);
            }
            return InternalServerError();
        }

        //POST: api/Table/changepassword
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("changepassword")]
        public async Task<IHttpActionResult> ChangePassword()
        {
            if (this.GetSimpleRequestInput(out RequestChangePassword requestParam, true, out string errorMessage))
            {
                // Opens a read-write transaction, because this route changes data.
                byte status = conn.BeginTransReadWrite(out string errMess);
                if (status==0)
                {
                    // Commit runs only when TableEditPassword succeeds. On failure, Clear supplies
                    // the message and nothing is committed here.
                    if (!conn.TableEditPassword(requestParam.TableName, requestParam.PpField, requestParam.UserId, requestParam.OldPp, requestParam.NewPp, requestParam.Retype, out string resultMessage))
                        conn.Clear(out resultMessage);
                    else conn.Commit();
                    // TableUnlock and then a parameterless Clear run on both paths. resultMessage
                    // then goes back with Ok whether the change succeeded or not.
                    conn.TableUnlock();
                    conn.Clear();
                    return Ok<string>(resultMessage);
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            // errorMessage is not consulted here, so any input failure gives 404.
            return Content(System.Net.HttpStatusCode.NotFound, requestParam);
        }

        //POST: api/Table/newrecord
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("newrecord")]
        public async Task<IHttpActionResult> NewRecord()
        {
            if (this.GetSimpleRequestInput(out RequestNewRecord requestParams, true, out string errorMessage))
            {
                byte status = conn.BeginTransReadWrite(out string errMess);
                if (status==0)
                {
                    // The new record's key arrives in Id. The literal false and null arguments
                    // after UniqCond are fixed for this route.
                    if (!conn.TableNewRecord(requestParams.TableName, requestParams.Pars, requestParams.UniqIndex, requestParams.UniqCond, false, null, requestParams.ExecAfter, requestParams.ExecPar, requestParams.UserId, requestParams.UserType, requestParams.ActForm, requestParams.ActInfo, null, out uint Id, out string resultMessage))
                        conn.Clear(out resultMessage);
                    // Commit runs on both paths; when the insert failed, Clear has already run and
                    // supplied the message.
                    conn.Commit();
                    conn.TableUnlock();
                    // The key and the message travel together in one KeyValuePair.
                    return Ok<KeyValuePair<uint, string>>(new KeyValuePair<uint, string>(Id, resultMessage));
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return Content(System.Net.HttpStatusCode.NotFound, requestParams);
        }

        //POST: api/Table/updaterecord
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("updaterecord")]
        public async Task<IHttpActionResult> UpdateRecord()
        {
            if (this.GetSimpleRequestInput(out RequestUpdateRecord requestParams, true, out string errorMessage))
            {
                byte status = conn.BeginTransReadWrite(out string errMess);
                if (status==0)
                {
                    // Field, Id and Cond come before Pars in the call, and the same fixed false
                    // and null follow UniqCond as in newrecord.
                    if (!conn.TableUpdateRecord(requestParams.TableName, requestParams.Field, requestParams.Id, requestParams.Cond, requestParams.Pars, requestParams.UniqIndex, requestParams.UniqCond, false, null, requestParams.ExecAfter, requestParams.ExecPar, requestParams.UserId, requestParams.UserType, requestParams.ActForm, requestParams.ActInfo, null, out string resultMessage))
                        conn.Clear(out resultMessage);
                    // As in newrecord, Commit follows the call whether or not it succeeded.
                    conn.Commit();
                    conn.TableUnlock();
                    // Only the message is returned; no key is produced by an update.
                    return Ok<string>(resultMessage);
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return Content(System.Net.HttpStatusCode.NotFound, requestParams);
        }

        //POST: api/Table/tranexist
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("tranexist")]
        public async Task<IHttpActionResult> TranExist()
        {
            // Reads the same RequestNewRecord body as newrecord.
            if (this.GetSimpleRequestInput(out RequestNewRecord requestParams, true, out string errorMessage))
            {
                byte status = conn.BeginTransReadWrite(out string errMess);
                if (status==0)
                {
                    // conn.NewTran yields Id and a message for TableName and ActInfo. Only when it
                    // succeeds does TablePushNewTrans run with that Id, and its message then
                    // replaces the one from NewTran.
                    if (conn.NewTran(requestParams.TableName, requestParams.ActInfo, out uint Id, out string resultMessage))
                    {
                        conn.TablePushNewTrans(Id, requestParams.TableName, requestParams.Pars, requestParams.UniqIndex, requestParams.UniqCond, false, null, requestParams.ExecPar, requestParams.UserId, requestParams.UserType, null, out resultMessage);
                    }
                    // Commit comes before TableUnlock here; the private NewTran helper uses the
                    // opposite order.
                    conn.Commit();
                    conn.TableUnlock();
                    // If NewTran failed, the pair carries whatever Id and message that call left.
                    return Ok<KeyValuePair<uint, string>>(new KeyValuePair<uint, string>(Id, resultMessage));
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return Content(System.Net.HttpStatusCode.NotFound, requestParams);
        }

        //POST: api/Table/query
        [BasicAuthenticationFilter]
        [HttpPost, Route("query")]
        public async Task<IHttpActionResult> Query()
        {
            string resultMessage;
            // resultMessage is declared first because the input parser's error text lands in it,
            // and that text is returned on input failure even when empty.
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueryParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // Q runs the request's Sql bytes against conn and fills rows; a failure or
                    // null rows routes to Clear for the message.
                    if (!requestParams.Sql.Q(conn, out TLibs.TList<string> rows, out resultMessage) || rows == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rows == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    // The first byte of Sql picks the output. For QueryType.Scalar the rows are
                    // joined with the TConvert.S3N separator, so rows a and b give one string a,
                    // S3N, b; any other type is serialized by TJson.Str. Either way the answer is
                    // a one-element string array.
                    if (rows.Count>0)
                        return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? String.Join(TLibs.TConvert.S3N, rows) : TLibs.TJson.Str(rows) });
                    // Empty result: an empty string for a scalar query, otherwise TJson.E applied
                    // to the empty rows.
                    return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? "" : TLibs.TJson.E<string>(rows) });
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            // Input failure returns resultMessage as it stands, with none of the 404 fallback the
            // search routes use.
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/queries
        [BasicAuthenticationFilter]
        [HttpPost, Route("queries")]
        public async Task<IHttpActionResult> Queries()
        {
            string resultMessage;
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueriesParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // Qs fills a dictionary from int keys to row lists. It is returned whole, with
                    // no check on the first Sql byte.
                    if (!requestParams.Sql.Qs(conn, out TLibs.TDictionary<int, TLibs.TList<string>> rows, out resultMessage) || rows == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rows == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    return Ok<TLibs.TDictionary<int, TLibs.TList<string>>>(rows);
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/queryrow
        [BasicAuthenticationFilter]
        [HttpPost, Route("queryrow")]
        public async Task<IHttpActionResult> QueryRow()
        {
            string resultMessage;
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueryParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // QRow produces the rows; the null check and the scalar-or-JSON shaping match
                    // the query route.
                    if (!requestParams.Sql.QRow(conn, out TLibs.TList<string> rows, out resultMessage) || rows == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rows == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (rows.Count>0)
                        return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? String.Join(TLibs.TConvert.S3N, rows) : TLibs.TJson.Str(rows) });
                    return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? "" : TLibs.TJson.E<string>(rows) });
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/querycol
        [BasicAuthenticationFilter]
        [HttpPost, Route("querycol")]
        public async Task<IHttpActionResult> QueryCol()
        {
            string resultMessage;
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueryColParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // QCol reports failure only through its return value. The message is therefore
                    // read from conn.LastError, Clear is not called, and rows is still tested for
                    // null below.
                    if (!requestParams.Sql.QCol(conn, out TLibs.TList<string> rows))
                        resultMessage=conn.LastError;
                    conn.TableUnlock();
                    if (rows == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (rows.Count>0)
                        return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? String.Join(TLibs.TConvert.S3N, rows) : TLibs.TJson.Str(rows) });
                    return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? "" : TLibs.TJson.E<string>(rows) });
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/queryscalar
        [BasicAuthenticationFilter]
        [HttpPost, Route("queryscalar")]
        public async Task<IHttpActionResult> QueryScalar()
        {
            string resultMessage;
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueryScalarParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    // QScalar yields a single string, and on failure the message comes from
                    // conn.LastError rather than Clear.
                    if (!requestParams.Sql.QScalar(conn, out string response))
                        resultMessage=conn.LastError;
                    conn.TableUnlock();
                    // There are three outcomes. Null sends the message list through
                    // PartialContent, a non-empty string is returned as a plain string, and an
                    // empty string becomes a one-element array holding "". Callers therefore get
                    // different result types for empty and non-empty values.
                    if (response == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (response!="")
                        return Ok<string>(response);
                    return Ok<string[]>(new string[] { "" });
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/fldfromid
        [BasicAuthenticationFilter]
        [HttpPost, Route("fldfromid")]
        public async Task<IHttpActionResult> FieldFromId()
        {
            string resultMessage;
            // Same request type, QScalar call and three-way response as queryscalar.
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueryScalarParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    if (!requestParams.Sql.QScalar(conn, out string response))
                        resultMessage=conn.LastError;
                    conn.TableUnlock();
                    if (response == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (response!="")
                        return Ok<string>(response);
                    return Ok<string[]>(new string[] { "" });
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/fldsfromid
        [BasicAuthenticationFilter]
        [HttpPost, Route("fldsfromid")]
        public async Task<IHttpActionResult> FieldsFromId()
        {
            string resultMessage;
            // Same request type, Q call and scalar-or-JSON response shaping as query.
            if (this.GetSimpleRequestInput(out TWebApi.RequestQueryParam requestParams, true, out resultMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    if (!requestParams.Sql.Q(conn, out TLibs.TList<string> rows, out resultMessage) || rows == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rows == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (rows.Count>0)
                        return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? String.Join(TLibs.TConvert.S3N, rows) : TLibs.TJson.Str(rows) });
                    return Ok<string[]>(new string[] { requestParams.Sql[0]==(byte)TWebApi.QueryType.Scalar ? "" : TLibs.TJson.E<string>(rows) });
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            return PartialContent<string>(resultMessage);
        }

        //POST: api/Table/checkexist
        [HttpPost]
        [Route("checkexist")]
        public async Task<IHttpActionResult> CheckExist()
        {
            // Delegates entirely to RecordExist; this route carries no BasicAuthenticationFilter
            // attribute.
            return await RecordExist();
        }

        //POST: api/Table/idname
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("idname")]
        public async Task<IHttpActionResult> IdName()
        {
            // The only handler that passes false as the second argument of GetSimpleRequestInput.
            // The rest matches searchlike, but this route also requires BasicAuthenticationFilter.
            if (this.GetSimpleRequestInput(out RequestSearchLike requestParam, false, out string errorMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    if (!requestParam.Sql.TGet(postDate:true,tableName: requestParam.TableName).SearchLike(checkLock:true,requestParam.Field, requestParam.Value, requestParam.OtherFields,requestParam.IsWhere, requestParam.Cond, requestParam.Pars, out TLibs.TList<string> rowQuery, out string resultMessage) || rowQuery == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rowQuery == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return PartialContent<List<string>>(s);
                    }
                    if (rowQuery != null)
                    {
                        return Ok<TLibs.TList<string>>(rowQuery);
                    }
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return PartialContent<string>(errorMessage);
                }
                else
                    return Content(System.Net.HttpStatusCode.NotFound, requestParam);
            }
            return InternalServerError();
        }

        //POST: api/Table/uploadfile
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("uploadfile")]
        public async Task<IHttpActionResult> UploadFile()
        {
            // Delegates to Upload, behind BasicAuthenticationFilter.
            return await Upload();
        }

        //POST: api/Table/uploadresult
        [HttpPost]
        [Route("uploadresult")]
        public async Task<IHttpActionResult> uploadResult()
        {
            // Delegates to SelectError; this route has no authentication filter.
            return await SelectError();
        }

        //POST: api/Table/downloadfile
        [HttpPost, Route("downloadfile")]
        public async Task<IHttpActionResult> DownloadFile()
        {
            // Delegates to GetFile without an authentication filter.
            return await GetFile();
        }

        //GET: api/Table/version
        [HttpGet, Route("version")]
        public IHttpActionResult Version()
        {
            try
            {
                // Returns TApp.Version synchronously; any exception becomes a response through the
                // Result extension.
                return Ok<string>(TLibs.TApp.Version);
            }
            catch (Exception e)
            {
                return e.Result();
            }
        }

        //GET: api/Table/date
        [HttpGet, Route("date")]
        public IHttpActionResult Date()
        {
            try
            {
                // ToLocalIndex turns the current local time into an int, which is returned as is.
                return Ok<int>(DateTime.Now.ToLocalIndex());
            }
            catch (Exception e)
            {
                return e.Result();
            }
        }

        //GET: api/Table/enableimportdata
        [Route("enableimportdata"), HttpGet]
        public IHttpActionResult EnableImportData()
        {
            try
            {
                // Appending an empty string turns a null AppConnServer into "" before
                // GetValueOrDefault runs on it.
                string appSetting=(TMaintenanceController.AppConnServer+"").GetValueOrDefault("");
                // A plain substring test. A setting such as UploadOptimize;Other contains
                // UploadOptimize and returns EnableImportData, while a setting with neither marker
                // returns an empty string.
                return Ok<string>(appSetting.Contains("EnableImportData") || appSetting.Contains("UploadOptimize")  ? "EnableImportData" : "");
            }
            catch (Exception e)
            {
                return e.Result();
            }
        }

        //POST: api/Table/progress
        [Route("progress"), HttpPost]
        public async Task<IHttpActionResult> Progress()
        {
            // Same request type and SearchNext call as searchnext, and a null rowQuery is likewise
            // answered through Ok; no authentication filter applies.
            if (this.GetSimpleRequestInput(out RequestSearchNext requestParam, true, out string errorMessage))
            {
                byte status = conn.BeginTransTableRead(out string errMess);
                if (status==0)
                {
                    if (!requestParam.Sql.TGet(postDate:true,tableName: requestParam.TableName).SearchNext(checkLock:true,requestParam.Code, requestParam.OtherFields,true, requestParam.Operator, requestParam.Cond, requestParam.Pars, out TLibs.TList<string> rowQuery, out string resultMessage) || rowQuery == null)
                        conn.Clear(out resultMessage);
                    conn.TableUnlock();
                    if (rowQuery == null)
                    {
                        List<string> s = new List<string>();
                        s.Add(resultMessage);
                        return Ok<List<string>>(s);
                    }
                    if (rowQuery != null)
                    {
                        return Ok<TLibs.TList<string>>(rowQuery);
                    }
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            else
            {
                // With an empty errorMessage, control falls through to InternalServerError.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return PartialContent<string>(errorMessage);
                }
            }
            return InternalServerError();
        }

        //POST: api/Table/markvalue
        [Route("markvalue"), BasicAuthenticationFilter]
        [HttpPost]
        public async Task<IHttpActionResult> MarkValue()
        {
            // Delegates to PostMarkValue, behind BasicAuthenticationFilter.
            return await PostMarkValue();
        }

        //POST: api/Table/marktime
        [Route("marktime"), BasicAuthenticationFilter]
        [HttpPost]
        public async Task<IHttpActionResult> MarkDateMin()
        {
            // The method name differs from its route marktime; it delegates to PostMarkTime.
            return await PostMarkTime();
        }

        //POST: api/Table/countsubaccts
        [HttpPost]
        [Route("countsubaccts")]
        public async Task<IHttpActionResult> CountSubAccts()
        {
            // Delegates to PostCountSubAccts; no authentication filter applies.
            return await PostCountSubAccts();
        }

        //POST: api/Table/savesignatories
        [BasicAuthenticationFilter]
        [HttpPost, Route("savesignatories")]
        public async Task<IHttpActionResult> SaveSignatories()
        {
            // Delegates to PostSaveSignatories, behind BasicAuthenticationFilter.
            return await PostSaveSignatories();
        }

        #endregion

        #region Internal Method

        /// <summary>
        /// Produces an Id and message for a RequestNewRecord body in two stages; the id and isNo
        /// flags are passed only to TMaintenanceController.NewTran.
        /// </summary>
        private async Task<IHttpActionResult> NewTran(bool id, bool isNo)
        {
            if (this.GetSimpleRequestInput(out RequestNewRecord requestParams, true, out string errorMessage))
            {
                // First stage: TMaintenanceController.NewTran gets ActInfo, the two flags and the
                // shared conn. A result greater than zero returns its Id and message at once,
                // before any transaction is opened here.
                if (TMaintenanceController.NewTran(requestParams.ActInfo, id, isNo, conn, out uint Id, out string resultMessage) > 0)
                    return Ok<KeyValuePair<uint, string>>(new KeyValuePair<uint, string>(Id, resultMessage));
                // Second stage, reached when that result is zero or less. It runs the same NewTran
                // and TablePushNewTrans sequence as tranexist and reassigns Id and resultMessage.
                byte status = conn.BeginTransReadWrite(out string errMess);
                if (status==0)
                {
                    if (conn.NewTran(requestParams.TableName, requestParams.ActInfo, out Id, out resultMessage))
                    {
                        conn.TablePushNewTrans(Id, requestParams.TableName, requestParams.Pars, requestParams.UniqIndex, requestParams.UniqCond, false, null, requestParams.ExecPar, requestParams.UserId, requestParams.UserType, null, out resultMessage);
                    }
                    // Here the table is unlocked before Commit runs.
                    conn.TableUnlock();
                    conn.Commit();
                    return Ok<KeyValuePair<uint, string>>(new KeyValuePair<uint, string>(Id, resultMessage));
                }
                else
                {
                    List<string> s = new List<string>();
                    s.Add(errMess);
                    return PartialContent<List<string>>(s);
                }
            }
            // errorMessage is not consulted, so any input failure gives 404 with the deserialized
            // body.
            return Content(System.Net.HttpStatusCode.NotFound, requestParams);
        }

        #endregion
    }
}
