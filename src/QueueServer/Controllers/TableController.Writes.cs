/*
 * These POST endpoints, all under basic authentication, change data in MySQL. Each one reads a
 * JSON request body, builds SQL with quoted identifiers and bound values, runs it on the shared
 * conn, and turns any exception into a response through x.Result(). The field updates write one or
 * more columns of the row matching Id. Deletion first looks for referencing rows, then runs the
 * optional hooks in Program.BeforeDelete and Program.ExecAfter, and finally writes a user-log
 * entry. Transaction id and number generation run under a Program.TraLock lock keyed by
 * transaction type and station; they check under an upgradeable read lock and upgrade to a write
 * lock only when a row must be inserted.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace QueueServer.Controllers
{
    public partial class TableController : ApiController
    {
        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("updatefield")]
        public async Task<IHttpActionResult> UpdateField()
        {
            try
            {
                RequestUpdateField req = await TWebUtil.RequestJson<RequestUpdateField>(Request);
                // type indexes both TWebUtil.SqlDataTypes and TWebUtil.ParamValue, so the same
                // number picks the MySQL type and the converter applied to the raw value. Only
                // that value is bound as @Par; the table and column names go through Quote.
                int type = req.Par.Type;
                conn.ExecuteString($"UPDATE {TConnection.Quote(req.TableName)} SET {TConnection.Quote(req.Par.Name)} = @Par WHERE Id = {req.Id}", TConnection.Par("@Par", TWebUtil.SqlDataTypes[type], TWebUtil.ParamValue[type](req.Par.Value)));
                return Ok<object>(null);
            }
            catch (Exception x)
            {
                return x.Result();
            }
        }

        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("updatefields")]
        public async Task<IHttpActionResult> UpdateFields()
        {
            try
            {
                RequestUpdateFields req = await TWebUtil.RequestJson<RequestUpdateFields>(Request);

                // BuildPars fills par and writes into sb the text that sits between SET and WHERE.
                // The next line adds the UPDATE prefix and the Id condition around it.
                TConnection.BuildPars(req.Pars, 0, req.Pars.Length, 0, out MySqlParameter[] par, out StringBuilder sb);
                sb.Insert(0, "UPDATE " + TConnection.Quote(req.TableName) + " SET ").Append(" WHERE Id = " + req.Id);
                conn.ExecuteString(sb.ToString(), par);

                return Ok<object>(null);
            }
            catch (Exception x)
            {
                return x.Result();
            }
        }

        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("deleterecord")]
        public async Task<IHttpActionResult> DeleteRecord()
        {
            try
            {
                RequestDeleteRecord req = await TWebUtil.RequestJson<RequestDeleteRecord>(Request);
                // Reference checks run only when TranTables is longer than three characters.
                // Entries are separated by '|', and each is either "child" or "parent.child". For
                // example, "lines|items.parts" checks lines against req.TableName and parts
                // against items.
                if (req.TranTables.Length > 3)
                {
                    MySqlParameter par = TConnection.Par("@Id", MySqlDbType.Int32, req.Id);
                    string[] tables = req.TranTables.Split('|');
                    for (int i = 0; i < tables.Length; i++)
                    {
                        string[] ts = tables[i].Split('.');
                        string table = ts.Length == 1 ? req.TableName : ts[0];
                        // A non-null result means at least one row in the child table joins,
                        // through column TranCond, to the parent row with this Id. The method then
                        // returns Ok with a message naming that child table, and nothing is
                        // deleted.
                        if (conn.ExecuteReadString($"SELECT Id FROM {TConnection.Quote(ts[ts.Length - 1])} AS a LEFT JOIN {TConnection.Quote(table)} As b ON a.{TConnection.Quote(req.TranCond)} = b.Id WHERE b.Id = @Id", par) != null)
                        {
                            return Ok<string>(JSON.Serialize("有单据已引用本表记录，不能删除！(" + ts[ts.Length - 1] + ")", TWebUtil.JO));
                        }
                    }
                }
                // Zero means no hook. Any other value is an index into Program.BeforeDelete, and
                // that delegate runs with conn and the Id before the DELETE.
                if (req.BeforeDelete != 0)
                {
                    Program.BeforeDelete[req.BeforeDelete](conn, req.Id);
                }
                // req.Cond is appended straight after the Id condition. The affected-row count
                // goes into count, which is the response body.
                conn.ExecuteReturnCountString($"DELETE FROM {TConnection.Quote(req.TableName)} WHERE Id = {req.Id}{req.Cond}", out long _, out int count);
                if (req.ExecAfter != 0)
                {
                    // The post-action hook receives the request's ExecPars and SqlTranType.Delete,
                    // and it runs only after the DELETE has succeeded.
                    Program.ExecAfter[req.ExecAfter](conn, req.ExecPars, 0, SqlTranType.Delete, req.Id);
                }
                UserLogController.InsertUserLog(conn, req.UserId, req.UserType, req.ActForm, UserLogController.ACT_DELETE, "Id = " + req.Id + req.ActInfo);

                return Ok<string>(JSON.Serialize(count, TWebUtil.JO));
            }
            catch (Exception x)
            {
                return x.Result();
            }
        }

        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("newtranid")]
        public async Task<IHttpActionResult> NewTranId()
        {
            try
            {
                RequestNewTranId req = await TWebUtil.RequestJson<RequestNewTranId>(Request);

                MySqlParameter station = TConnection.Par("@StationId", MySqlDbType.Int32, req.StationId);
                MySqlParameter user = TConnection.Par("@User", MySqlDbType.Int32, req.User);
                MySqlParameter tranNo = TConnection.Par("@TranNo", MySqlDbType.Int32, req.TranNo);
                // The lock name pads type and station to four digits each. For example, type 7 and
                // station 12 give "NewTranId.00070012", so only requests for the same pair wait on
                // each other.
                uint r = Program.TraLock.UpgradeableReadLock("NewTranId." + req.TranType.ToString().PadLeft(4, '0') + req.StationId.ToString().PadLeft(4, '0'), l =>
                {
                    // The station filter and its column are added only when StationField is
                    // non-empty. Otherwise the query and the insert ignore the station.
                    string stationWhere = req.StationField.Length == 0 ? string.Empty : $"AND {TConnection.Quote(req.StationField)} = @StationId";
                    // If the requested TranNo already exists, the lambda returns 0 without taking
                    // the write lock, and the caller asks the client to resubmit.
                    if (conn.ExecuteReadString($"SELECT Id FROM {TConnection.Quote(req.TranTable)} WHERE {TConnection.Quote(req.TranField)} = @TranNo {stationWhere}", tranNo, station) != null) return 0u;
                    // The write lock covers the insert, so no other holder of this key can insert
                    // the same TranNo in between. id is the new row's generated key, cast to uint.
                    using (l.WriteLock())
                    {
                        string stationField = req.StationField.Length == 0 ? string.Empty : "," + TConnection.Quote(req.StationField);
                        string stationValue = req.StationField.Length == 0 ? string.Empty : ",@StationId";
                        conn.ExecuteReturnCountString(string.Format("INSERT INTO " + TConnection.Quote(req.TranTable) + "(TranNo{0}, User)VALUES(@TranNo{1},@User)", stationField, stationValue), out long id, out int _, tranNo, station, user);
                        return (uint)id;
                    }
                });

                if (r == 0) return IEntity($"请重新提交，生成新单据编号 {req.TranNo}");
                return Ok<string>(JSON.Serialize(r, TWebUtil.JO));
            }
            catch (Exception x)
            {
                return x.Result();
            }
        }

        [BasicAuthenticationFilter]
        [HttpPost]
        [Route("newtranno")]
        public async Task<IHttpActionResult> NewTranNo()
        {
            try
            {
                RequestNewTranNo req = await TWebUtil.RequestJson<RequestNewTranNo>(Request);

                MySqlParameter type = TConnection.Par("@TranType", MySqlDbType.Int32, req.TranType);
                MySqlParameter station = TConnection.Par("@StationId", MySqlDbType.Int32, req.StationId);
                MySqlParameter user = TConnection.Par("@User", MySqlDbType.Int32, req.User);
                MySqlParameter nTranNo = TConnection.Par("@TranNo", MySqlDbType.Int32, 0);
                uint r = Program.TraLock.UpgradeableReadLock("NewTranNo." + req.TranType.ToString().PadLeft(4, '0') + req.StationId.ToString().PadLeft(4, '0'), l =>
                {
                    uint rNo;
                    string stationWhere = req.StationField.Length == 0 ? string.Empty : $"AND {TConnection.Quote(req.StationField)} = @StationId";
                    object o;
                    // The stored number is handed out as is while no row in TranTable uses it yet.
                    // Repeated calls therefore return the same number until a record with it is
                    // inserted.
                    if ((o = conn.ExecuteReadString($"SELECT TranNo FROM sys_trannos WHERE TranType = @TranType {stationWhere} LIMIT 1", type, station, user)) != null)
                    {
                        rNo = Convert.ToUInt32(o);
                        nTranNo.Value = rNo;
                        if (conn.ExecuteReadString($"SELECT Id FROM {TConnection.Quote(req.TranTable)} WHERE TranNo = @TranNo {stationWhere}", nTranNo, station) == null)
                        {
                            return rNo;
                        }
                    }

                    using (l.WriteLock())
                    {
                        // The next number is the highest stored number for this type (and station,
                        // when a station field is given) plus one. For example, a maximum of 41
                        // yields 42.
                        rNo = Convert.ToUInt32(conn.ExecuteReadString($"SELECT MAX(TranNo) FROM sys_trannos WHERE TranType = @TranType {stationWhere}", type, station)) + 1;
                        string stationField = req.StationField.Length == 0 ? string.Empty : "," + TConnection.Quote(req.StationField);
                        string stationValue = req.StationField.Length == 0 ? string.Empty : ",@StationId";
                        nTranNo.Value = rNo;
                        // The upsert records the new number in sys_trannos, so the read at the top
                        // of the lambda returns it on the next call.
                        conn.ExecuteString($"INSERT INTO sys_trannos(TranType{stationField}, TranNo)VALUES(@TranType{stationValue},@TranNo)ON DUPLICATE KEY UPDATE TranNo = @TranNo", type, station, user, nTranNo);
                        return rNo;
                    }
                });
                return Ok<string>(JSON.Serialize(r, TWebUtil.JO));
            }
            catch (Exception x)
            {
                return x.Result();
            }
        }
    }
}
