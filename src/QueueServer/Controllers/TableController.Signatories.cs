/*
 * Serves two POST endpoints. The first returns signatory rows for a user, user type and act form
 * as a JSON list. The second builds the next free code in a given table, made of a prefix and a
 * zero-padded number. Both parse the request body with TWebUtil.RequestJson, query through the
 * shared conn, serialize the answer with Jil and turn any exception into a response through
 * ex.Result().
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Jil;

using TLibs;
using TWebApi;

namespace QueueServer.Controllers {
    using static OpOver;

    public partial class TableController : ApiController {
        public struct IdCheckedRec {
            public uint Id;
            public Byte Checked;
        }

        /// <summary>
        /// One signatory row returned by getsignatories; the field order matches reader columns 0
        /// to 4.
        /// </summary>
        public struct NoNamePosition {
            public Byte No;
            public String Name;
            public String Position;
            public String Heading;
            public UInt16 Width;
        }

        /// <summary>
        /// Wraps a name in backticks and doubles any backtick inside it, so a table or column name
        /// from the request stays a single MySQL identifier; null is treated as an empty name.
        /// </summary>
        private static string QuoteName(string name) {
            return "`" + (name ?? String.Empty).Replace("`", "``") + "`";
        }

        [HttpPost, Route("getsignatories")]
        public async Task<IHttpActionResult> GetSignatories() {
            try {
                var req = await TWebUtil.RequestJson<RequestGetSignatories>(Request);
                List<NoNamePosition> result = new List<NoNamePosition>();
                MySqlParameter p_UserId = new MySqlParameter("@p_user_id", MySqlDbType.UInt32) { Value = req.UserId };
                MySqlParameter p_UserType = new MySqlParameter("@p_user_type", MySqlDbType.Byte) { Value = req.UserType };
                MySqlParameter p_ActForm = new MySqlParameter("@p_act_form", MySqlDbType.VarChar) { Value = req.ActForm };
                // Columns are read by position, so the result set must yield byte, string, string,
                // string and unsigned 16-bit values in that order.
                using (var r = conn.TableRead("SEL_SIGNATORIES", p_UserId, p_UserType, p_ActForm)) {
                    while (r.Read()) {
                        result.Add(new NoNamePosition {
                            No = r.GetByte(0),
                            Name = r.GetString(1),
                            Position = r.GetString(2),
                            Heading = r.GetString(3),
                            Width = r.GetUInt16(4)
                        });
                    }
                }
                return Ok(JSON.Serialize<List<NoNamePosition>>(result, JSON.Options));
            } catch (Exception ex) { return ex.Result(); }
        }

        [HttpPost, Route("newcode")]
        public async Task<IHttpActionResult> NewCode() {
            try {
                var req = await TWebUtil.RequestJson<RequestNewCode>(Request);
                string prefix = req.Prefix;
                // The trailing % lets LIKE match any value that starts with the prefix.
                MySqlParameter p_Prefix = new MySqlParameter("@p_Prefix", MySqlDbType.VarChar) { Value = prefix + "%" };
                object maxCode = conn.GetScalarValue("SELECT MAX(`code`) FROM " +
                                     QuoteName(req.TableName) + " WHERE (" + QuoteName(req.Cond) + " LIKE ?p_Prefix) AND (CHAR_LENGTH(`code`) = " +
                                     (prefix.Length + req.Digits) + ")", p_Prefix);
                // Strips the prefix and parses the rest: for prefix "AB", Digits 3 and MAX "AB007"
                // this gives 7. When no row matches, counting starts from 0.
                uint max = maxCode == null ? 0 : Convert.ToUInt32(maxCode.ToString().Substring(prefix.Length));
                string r = String.Empty;
                MySqlParameter p_NewCode = new MySqlParameter("@p_NewCode", MySqlDbType.VarChar) { Value = r };
                // Increments and pads until no row holds the candidate: from 7 the first try is
                // "AB008", and if that exists "AB009" comes next.
                do {
                    r = prefix + (++max).ToString().PadLeft(req.Digits, '0');
                    p_NewCode.Value = r;
                } while (conn.GetScalarValue("SELECT 1 FROM " + QuoteName(req.TableName) + " WHERE ?p_NewCode = " + QuoteName(req.Cond),
                    p_NewCode) != null);
                return Ok(JSON.Serialize<string>(r, JSON.Options));
            } catch (Exception ex) { return ex.Result(); }
        }
    }
}
