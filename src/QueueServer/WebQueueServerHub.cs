/*
 * Hosts a SignalR hub that clients drive with single space-separated command strings. ExecCmd
 * splits the text; ExecCmdArray checks admin-only commands against the caller's role in the static
 * clients registry, then dispatches by command name. Handlers reply to the caller or fan out
 * through Broadcast and SendToOffice, which walk that registry. The fields are static, so hub
 * instances share the registry, the message counter, the ticket caches and one TConnection. The
 * registry is reloaded by AfterInitialize, filled on connect, updated and persisted on Login, and
 * trimmed on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Security;
using Microsoft.AspNet.SignalR;
using System.Collections.Concurrent;
using MySql.Data.MySqlClient;
using Jil;
using TLibs;

namespace QueueServer
{
    public partial class WebQueueServerHub : Hub
    {
        /// <summary>
        /// Keyed by SignalR connection id. Each record holds the role, the office (set only for
        /// User) and the creation time.
        /// </summary>
        private static ConcurrentDictionary<string, ClientRec> clients = new ConcurrentDictionary<string, ClientRec>();
        /// <summary>
        /// Per-office caches of today's last issued, first called and last called tickets. Entries
        /// carry their integer date and are ignored once that is not today.
        /// </summary>
        private static ConcurrentDictionary<byte, UncalledRec> lastIssued = new ConcurrentDictionary<byte, UncalledRec>();
        private static ConcurrentDictionary<byte, CalledRec> firstCalled = new ConcurrentDictionary<byte, CalledRec>();
        private static ConcurrentDictionary<byte, CalledRec> lastCalled = new ConcurrentDictionary<byte, CalledRec>();
        /// <summary>
        /// Advanced only through MsgId, which keeps it between 1 and 10000.
        /// </summary>
        private static int cur_msgid = 0;
        private static TConnection database = new TConnection();
        /// <summary>
        /// Commands only Admin connections may run. ExecCmdArray rejects them for every other role
        /// and for connections missing from clients.
        /// </summary>
        private static readonly string[] adminCommands = { nameof(SaveUser), nameof(DeleteUser), nameof(ResetPassword), nameof(SaveSetting), nameof(SaveOffice), nameof(DeleteOffice), nameof(SetOfficeState) };

        public WebQueueServerHub()
        {
        }

        /// <summary>
        /// Every new connection starts as Role.None with no office. It then receives
        /// config:database:siasDb:posDb:fingerprint, the server time in ticks, and the title,
        /// footer and notice settings, each as a separate message.
        /// </summary>
        public override Task OnConnected()
        {
            clients[Context.ConnectionId] = new ClientRec { RoleId = Role.None, Office = null, Created = DateTime.Now };

            Clients.Caller.reply(MsgId(), string.Format("config:{0}:{1}:{2}:{3}", TApp.Database, Program.SiasDb, Program.PosDb, Program.Fingerprint));
            Clients.Caller.reply(MsgId(), string.Concat("time:", DateTime.Now.Ticks));
            SendSetting("title");
            SendSetting("footer");
            SendSetting("notice");
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            // The connection is removed from the registry before the check_device delete, so
            // broadcasts stop reaching it even if that delete fails; any failure of the delete is
            // ignored.
            clients.TryRemove(Context.ConnectionId, out ClientRec _);

            try
            {
                database.Commit("delete from check_device where id=@id",
                        new MySqlParameter("@id", MySqlDbType.VarChar) { Value = Context.ConnectionId });
            }
            catch { }
            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Runs on a TConnection of its own. It drops check_device rows whose ed is below the
        /// integer date 26280 hours before now, then rebuilds the registry from select_clients.
        /// Column 1 is the role, columns 2 to 5 the office (read only for User), and column 6 an
        /// integer yyyyMMdd date parsed into Created. Errors are only logged through TranslateError
        /// because there is no caller to notify.
        /// </summary>
        public static void AfterInitialize()
        {
            TConnection con = new TConnection();
            try
            {
                string sql = "delete from check_device where ed<@time";
                con.Commit(sql, new MySqlParameter("@time", MySqlDbType.Int32) { Value = DateTime.Now.AddHours(-26280).ToInt() });

                using (var dr = con.Read("select_clients"))
                    while (dr.Read())
                    {
                        Role role = (Role)dr.GetByte(1);
                        clients[dr.GetString(0)] = new ClientRec
                        {
                            RoleId = role,
                            Office = role != Role.User ? null : new OfficeData
                            {
                                Id = dr.GetByte(2),
                                Name = dr.GetString(3),
                                Lane = dr.GetString(4),
                                QueueId = dr.GetUInt32(5)
                            },
                            Created = DateTime.ParseExact(dr.GetInt32(6).ToString(), "yyyyMMdd", CultureInfo.InvariantCulture)
                        };
                    }
            }
            catch (Exception e)
            {
                TranslateError(e);
            }
        }

        /// <summary>
        /// Splitting on single spaces means multi-word values arrive as several tokens. SaveUser,
        /// SetOfficeState, SaveOffice, SendNotice and SendAlert rejoin them by position.
        /// Consecutive spaces produce empty tokens.
        /// </summary>
        public void ExecCmd(string data)
        {
            string[] r = data.Split(' ');
            ExecCmdArray(r);
        }

        /// <summary>
        /// An admin-only command fails with info:not_allowed:&lt;command&gt; unless the caller is
        /// registered as Admin. Names the switch does not match are ignored without a reply. Every
        /// other command, Login included, runs with no role check here.
        /// </summary>
        private void ExecCmdArray(string[] r)
        {
            ClientRec caller;
            if (Array.IndexOf(adminCommands, r[0]) >= 0 && !(clients.TryGetValue(Context.ConnectionId, out caller) && caller.RoleId == Role.Admin))
            {
                SendInfo("not_allowed:" + r[0]);
                return;
            }
            switch (r[0])
            {
                case nameof(ScanCard): ScanCard(r); break;
                case nameof(ScanCardInfo): ScanCardInfo(r); break;
                case nameof(CallNext): CallNext(r); break;
                case nameof(CloseCounter): CloseCounter(r); break;
                case nameof(SendNotice): SendNotice(r); break;
                case nameof(ListOffices): ListOffices(r); break;
                case nameof(TakeNumber): TakeNumber(r); break;
                case nameof(RequestBalance): RequestBalance(r); break;
                case nameof(SendPhotos): SendPhotos(Str.AsUInt(r[1])); break;
                case nameof(nC_R_Clear): nC_R_Clear(r); break;
                case nameof(CancelTicket): CancelTicket(r); break;
                case nameof(SendBoard): SendBoard(r); break;
                case nameof(SaveUser): SaveUser(r); break;
                case nameof(DeleteUser): DeleteUser(r); break;
                case nameof(ResetPassword): ResetPassword(r); break;
                case nameof(SendAlert): SendAlert(r); break;
                case nameof(Login): Login(r); break;
                case nameof(SetOfficeState): SetOfficeState(r); break;
                case nameof(DeleteOffice): DeleteOffice(r); break;
                case nameof(SaveOffice): SaveOffice(r); break;
                case nameof(SendLedger): SendLedger(r); break;
                case nameof(SendGrades): SendGrades(r); break;
                case nameof(SendSchedule): SendSchedule(r); break;
                case nameof(SendOptions): SendOptions(r); break;
                case "ServerTime": Clients.Caller.reply(MsgId(), string.Concat("time:", DateTime.Now.Ticks)); break;
                case nameof(SaveSetting): SaveSetting(r); break;
                case nameof(SendOfficeQueue): SendOfficeQueue(r); break;
            }
        }

        /// <summary>
        /// Resets the counter to 0 once it has reached 10000, then increments, so ids run from 1 to
        /// 10000 and restart at 1; for example, 10000 is followed by 1.
        /// </summary>
        public static int MsgId()
        {
            Interlocked.CompareExchange(ref cur_msgid, 0, 10000);
            return Interlocked.Increment(ref cur_msgid);
        }

        /// <summary>
        /// Joins the exception message, the inner exception's message with no separator and, in
        /// debug mode, the stack trace on a new line. It logs the result through TApp and returns
        /// it for the caller's error reply.
        /// </summary>
        private static string TranslateError(Exception e)
        {
            string output = e.Message,
                   when = e.InnerException != null ? e.InnerException.Message : string.Empty,
                   where = TApp.IsDebug ? Environment.NewLine + e.StackTrace : string.Empty;

            string retMessage = output + when + where;
            TApp.WriteError(retMessage);

            return retMessage;
        }

        /// <summary>
        /// Replies go through notify: info: and error: prefixed text. ShowError additionally logs
        /// through TranslateError.
        /// </summary>
        private void SendInfo(string text)
        {
            Clients.Caller.notify(MsgId(), "info:" + text);
        }

        private void ShowError(Exception e)
        {
            Clients.Caller.notify(MsgId(), "error:" + TranslateError(e));
        }

        private void SendError(string text)
        {
            Clients.Caller.notify(MsgId(), "error:" + text);
        }

        /// <summary>
        /// Replies setting:&lt;name&gt;;&lt;value&gt;. The name is placed into the command text;
        /// the shown callers pass only fixed names.
        /// </summary>
        private void SendSetting(string name)
        {
            try
            {
                string value = database.GetStr(string.Concat("select_setting ", name, " from_settings"));
                Clients.Caller.update(MsgId(), string.Concat("setting:", name, ";", value));
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        private void SaveSetting(string[] data)
        {
            string name = data[1];
            string value = data[2];
            // The name is concatenated into the command text, so anything other than one or more
            // word characters is rejected silently. A successful save sends no confirmation
            // either.
            if (!Regex.IsMatch(name ?? string.Empty, @"^\w+$"))
            {
                return;
            }
            try
            {
                database.Commit(string.Concat("update_setting ", name, " set_value"),
                    new MySqlParameter("@value", MySqlDbType.VarChar) { Value = value });
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Login code password lane looks up the user with select_login and replies
        /// login:userId:role:officeId:officeName:prefix. A failed lookup sends login_failed and
        /// still continues with Role.None, so the connection's record is downgraded and saved as
        /// not logged in. For a User, the counter lane is prefix + lane; for example, prefix R and
        /// lane 2 give R2.
        /// </summary>
        private void Login(string[] data)
        {
            string code = data[1];
            string password = data[2];
            string lane = data[3];
            MySqlParameter[] pars = new MySqlParameter[]
            {
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code },
                new MySqlParameter("@password", MySqlDbType.VarChar) { Value = password }
            };
            ushort userId = 0;
            Role role = Role.None;
            byte officeId = 0;
            string officeName = string.Empty, prefix = string.Empty;
            try
            {
                using (var reader = database.Read("select_login", pars))
                {
                    if (reader.Read())
                    {
                        userId = reader.GetUInt16(0);
                        role = (Role)reader.GetByte(1);
                        officeId = reader.GetByte(2);
                        officeName = Convert.ToString(reader.GetValue(3));
                        prefix = Convert.ToString(reader.GetValue(4));
                        Clients.Caller.update(MsgId(), string.Format("login:{0}:{1}:{2}:{3}:{4}", userId, (byte)role, officeId, officeName, prefix));
                    }
                    else
                    {
                        SendInfo("login_failed");
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(e);
                return;
            }

            bool isUser = role == Role.User;
            OfficeData office = isUser ? new OfficeData { Id = officeId, Name = officeName, Lane = prefix + lane, QueueId = 0 } : null;
            ClientRec rec;
            // An unregistered connection gets a new record here, so the role still takes effect.
            if (clients.TryGetValue(Context.ConnectionId, out rec))
            {
                rec.RoleId = role;
                rec.Office = office;
            }
            else
            {
                rec = new ClientRec { RoleId = role, Office = office, Created = DateTime.Now };
                clients[Context.ConnectionId] = rec;
            }

            // Roles other than User are saved with office 0, empty office name and lane, and queue
            // id 0.
            pars = new MySqlParameter[]
            {
                new MySqlParameter("@id", MySqlDbType.VarChar) { Value = Context.ConnectionId },
                new MySqlParameter("@roleid", MySqlDbType.UByte) { Value = (byte)rec.RoleId },
                new MySqlParameter("@officeid", MySqlDbType.UByte) { Value = isUser ? rec.Office.Id : (byte)0 },
                new MySqlParameter("@officename", MySqlDbType.VarChar) { Value = isUser ? rec.Office.Name : "" },
                new MySqlParameter("@lane", MySqlDbType.VarChar) { Value = isUser ? rec.Office.Lane : "" },
                new MySqlParameter("@queueid", MySqlDbType.UInt32) { Value = isUser ? rec.Office.QueueId : 0u },
                new MySqlParameter("@time", MySqlDbType.Int32) { Value = rec.Created.ToInt() }
            };
            try
            {
                database.Commit("save_client", pars);
                // Users join the group User<officeId>, for example User3. Their office's queue
                // tables are created before the online:<lane> broadcast, and a failure there skips
                // the broadcast. Display and Guard join groups named after their role; Admin and
                // None join no group.
                switch (role)
                {
                    case Role.User:
                        Groups.Add(Context.ConnectionId, Role.User.ToString() + officeId);
                        try
                        {
                            CreateOfficeTables(officeId);
                        }
                        catch (Exception e)
                        {
                            ShowError(e);
                            return;
                        }
                        Broadcast(string.Concat("online:", prefix, lane), Role.Admin, Role.Display);
                        break;
                    case Role.Display:
                        Groups.Add(Context.ConnectionId, Role.Display.ToString());
                        break;
                    case Role.Guard:
                        Groups.Add(Context.ConnectionId, Role.Guard.ToString());
                        break;
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Called when a User logs in and when a new office is saved.
        /// </summary>
        private void CreateOfficeTables(ushort officeId)
        {
            database.Commit(string.Concat("create_queue_", officeId, "_tables"));
        }

        /// <summary>
        /// Everything after the command word is the notice text, rejoined with single spaces; with
        /// no words it is empty. The notice goes to Users and Displays.
        /// </summary>
        private void SendNotice(string[] data)
        {
            string text = string.Join(" ", data, 1, data.Length - 1);
            try
            {
                Broadcast("notice:" + text, Role.User, Role.Display);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Rejoins the text the same way as SendNotice. The alert goes to Guard and Display
        /// clients.
        /// </summary>
        private void SendAlert(string[] data)
        {
            string text = string.Join(" ", data, 1, data.Length - 1);
            Broadcast("alert:" + text, Role.Guard, Role.Display);
        }

        /// <summary>
        /// The token layout is: id, code, name words, role, office, password. For example,
        /// "SaveUser 0 u01 Front Desk Staff 2 3 pw" has 9 tokens, so the name takes 9 - 6 = 3
        /// tokens from index 3 ("Front Desk Staff"), role is 2, office is 3 and the password is pw.
        /// Only the password's hash is stored.
        /// </summary>
        private void SaveUser(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            string code = data[2];
            string name = string.Join(" ", data, 3, data.Length - 6);
            byte role = Str.AsByte(data[data.Length - 3]);
            ushort officeId = Convert.ToUInt16(data[data.Length - 2]);
            string password = data[data.Length - 1].Trim();
            long lastId = 0;
            int rows = 0;
            MySqlParameter[] pars = new MySqlParameter[]
            {
                new MySqlParameter("@no", MySqlDbType.UInt32) { Value = id },
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code.Trim() },
                new MySqlParameter("@name", MySqlDbType.VarChar) { Value = name.Trim() },
                new MySqlParameter("@role", MySqlDbType.UByte) { Value = role },
                new MySqlParameter("@office", MySqlDbType.UInt16) { Value = officeId },
                new MySqlParameter("@password", MySqlDbType.VarChar) { Value = Str.Hash(password) }
            };
            try
            {
                // Id 0 inserts and takes the new id from lastId; any other id updates that user.
                // The broadcast carries the untrimmed code and name, while the stored values are
                // trimmed.
                if (id == 0u)
                {
                    database.Commit("insert_user", ref lastId, ref rows, pars);
                    id = (uint)lastId;
                }
                else
                {
                    database.Commit("update_user", pars);
                }
                Broadcast(string.Format("user:{0}:{1}:{2}:{3}:{4}", id, code, name, role, officeId), Role.Admin, Role.Guard);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        private void DeleteUser(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            try
            {
                database.Commit("delete_user", new MySqlParameter("@no", MySqlDbType.UInt32) { Value = id });
                Broadcast(string.Concat("user_deleted:", id), Role.Admin, Role.Guard);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Generates an 8-character password with no required non-alphanumeric characters and
        /// stores only its Str.Hash result. The plain value is returned once to the caller as
        /// password:&lt;value&gt;.
        /// </summary>
        private void ResetPassword(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            string password = Membership.GeneratePassword(8, 0);
            MySqlParameter[] pars = new MySqlParameter[]
            {
                new MySqlParameter("@no", MySqlDbType.UInt32) { Value = id },
                new MySqlParameter("@password", MySqlDbType.VarChar) { Value = Str.Hash(password) }
            };
            try
            {
                database.Commit("reset_password", pars);
                Clients.Caller.update(MsgId(), "password:" + password);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// The token layout is: id, name words, code, lane, state. For example, "SetOfficeState 4
        /// Cashier Window CSH C 1" has 7 tokens, so the name takes 7 - 5 = 2 tokens ("Cashier
        /// Window"). Only the state is stored; name, code and lane just pass through into the
        /// broadcast.
        /// </summary>
        private void SetOfficeState(string[] data)
        {
            ushort id = Convert.ToUInt16(data[1]);
            string name = string.Join(" ", data, 2, data.Length - 5);
            string code = data[data.Length - 3];
            string lane = data[data.Length - 2];
            byte state = Str.AsByte(data[data.Length - 1]);
            try
            {
                database.Commit("update_office_state",
                    new MySqlParameter("@no", MySqlDbType.UInt16) { Value = id },
                    new MySqlParameter("@state", MySqlDbType.UByte) { Value = state });
                Broadcast(string.Format("office_state:{0}:{1}:{2}:{3}:{4}", id, name, code, lane, state), Role.Admin, Role.Display);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Deletes the office row by id and tells Admin and Display clients with
        /// office_deleted:&lt;id&gt;.
        /// </summary>
        private void DeleteOffice(string[] data)
        {
            ushort id = Convert.ToUInt16(data[1]);
            try
            {
                database.Commit("delete_office", new MySqlParameter("@no", MySqlDbType.UInt16) { Value = id });
                Broadcast("office_deleted:" + id.ToString(), Role.Admin, Role.Display);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Uses the same layout as SetOfficeState with maxNo in place of lane. Id 0 inserts, takes
        /// the new id from lastId and creates the office's queue tables; any other id updates.
        /// Admin and Display clients get office:id:name:code:maxNo:state.
        /// </summary>
        private void SaveOffice(string[] data)
        {
            ushort id = Convert.ToUInt16(data[1]);
            string name = string.Join(" ", data, 2, data.Length - 5);
            string code = data[data.Length - 3];
            uint maxNo = Convert.ToUInt32(data[data.Length - 2]);
            byte state = Str.AsByte(data[data.Length - 1]);
            long lastId = 0;
            int rows = 0;
            MySqlParameter[] pars = new MySqlParameter[]
            {
                new MySqlParameter("@no", MySqlDbType.UInt16) { Value = id },
                new MySqlParameter("@name", MySqlDbType.VarChar) { Value = name },
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code },
                new MySqlParameter("@maxno", MySqlDbType.UInt32) { Value = maxNo },
                new MySqlParameter("@state", MySqlDbType.UByte) { Value = state }
            };
            try
            {
                if (id == 0)
                {
                    database.Commit("insert_office", ref lastId, ref rows, pars);
                    id = (ushort)lastId;
                    CreateOfficeTables(id);
                }
                else
                {
                    database.Commit("update_office", pars);
                }
                Broadcast(string.Format("office:{0}:{1}:{2}:{3}:{4}", id, name, code, maxNo, state), Role.Admin, Role.Display);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, which ends the method with an error reply and
        /// no options message.
        /// </summary>
        private void SendOptions(string[] data)
        {
            Dictionary<string, string> recs = new Dictionary<string, string>();
            try
            {
                using (var reader = database.Read(string.Format("select_options {0}", Program.SiasDb)))
                {
                    while (reader.Read())
                    {
                        recs.Add(reader.GetString(0), reader.GetString(1));
                    }
                }
                Clients.Caller.options(MsgId(), JSON.Serialize(recs, Options.Default).Trim());
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Every recipient gets the same msgId. A client matches when its role equals role or
        /// other. other defaults to Role.None, so a single-role call also reaches connections that
        /// have not logged in. A failed send to one client is ignored and the loop goes on.
        /// </summary>
        private void Broadcast(string data, Role role, Role other = Role.None)
        {
            int msgId = MsgId();
            foreach (var item in clients)
            {
                if (item.Value.RoleId != role && item.Value.RoleId != other)
                {
                    continue;
                }
                try { Clients.Client(item.Key).update(msgId, data); }
                catch { }
            }
        }

        /// <summary>
        /// Only User records are checked. Login and AfterInitialize always give a User record an
        /// Office, so Office.Id is read without a null check.
        /// </summary>
        private void SendToOffice(string data, ushort officeId)
        {
            int msgId = MsgId();
            foreach (var item in clients)
            {
                if (item.Value.RoleId == Role.User && item.Value.Office.Id == officeId)
                {
                    try { Clients.Client(item.Key).update(msgId, data); }
                    catch { }
                }
            }
        }

        #region common

        /// <summary>
        /// Office is null for every role except User.
        /// </summary>
        public class ClientRec
        {
            public Role RoleId;
            public OfficeData Office;
            public DateTime Created;
        }

        /// <summary>
        /// QueueId is the ticket this counter last called and is reset to 0 by CloseCounter. MaxNo
        /// is filled only by ListOffices.
        /// </summary>
        public class OfficeData
        {
            public byte Id;
            public string Name;
            public string Lane;
            public uint MaxNo;
            public uint QueueId;
        }

        public struct OfficeRec
        {
            public byte Id;
            public string Name;
            public char LaneCode;
        }

        public struct ClassSchedRec
        {
            public uint ClassId;
            public string ClassCd;
            public string SubjCode;
            public string SubjName;
            public string SchNm;
            public string CallNm;
        }

        public struct GradeRec
        {
            public string percd;
            public string code;
            public string name;
            public ushort grade;
            public ushort units;
            public byte remark;
            public byte prerem;
            public bool excavg;
        }

        public struct StudLedger
        {
            public string percd;
            public int date;
            public int docno;
            public byte doctype;
            public decimal amount;
            public string partname;
        }

        public enum Role : byte
        {
            None = 0,
            Admin = 1,
            User = 2,
            Guard = 3,
            Display = 4
        }

        /// <summary>
        /// Two client records are equal when both have an office with the same name. Records
        /// without an office equal only themselves and hash to 0.
        /// </summary>
        private class OfficeNameComparer : IEqualityComparer<ClientRec>
        {
            public bool Equals(ClientRec x, ClientRec y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                if (x.Office != null && y.Office != null)
                {
                    return string.Equals(x.Office.Name, y.Office.Name);
                }
                return false;
            }

            public int GetHashCode(ClientRec r)
            {
                if (r == null)
                {
                    return 0;
                }
                if (r.Office != null)
                {
                    return r.Office.Name.GetHashCode();
                }
                return 0;
            }
        }

        /// <summary>
        /// Carries one CallNext request. The caller sets the request fields, and Update fills
        /// QueueId, CallTo, NextId and Status from the office's call state for Date.
        /// </summary>
        private sealed class CallState
        {
            public byte OfficeId;
            public string Lane;
            public ushort Counter;
            public string CallTo;
            public DateTime Date;
            public uint QueueId;
            public uint NextId;
            public byte Status;
            public MySqlParameter QueueParam;
            public int Flag;

            public void Update(TLock locker)
            {
                using (var reader = database.Read(string.Concat("select_call_", OfficeId, "_state"),
                    new MySqlParameter("@date", MySqlDbType.Int32) { Value = Date.ToInt() }))
                {
                    if (reader.Read())
                    {
                        QueueId = reader.GetUInt32(0);
                        CallTo = reader.GetString(1);
                        NextId = reader.GetUInt32(2);
                        Status = reader.GetByte(3);
                    }
                }

                if (QueueId > 0)
                {
                    using (locker.Lock())
                    {
                        QueueParam.Value = QueueId;
                        database.Commit(string.Concat("update_queue_", OfficeId, "_call"),
                            new MySqlParameter("@lane", MySqlDbType.VarChar) { Value = Lane },
                            new MySqlParameter("@flag", MySqlDbType.Int32) { Value = Flag },
                            new MySqlParameter("@counter", MySqlDbType.UInt16) { Value = Counter },
                            QueueParam);
                    }
                }
            }
        }

        #endregion common
    }
}
