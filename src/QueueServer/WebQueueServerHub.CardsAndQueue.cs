/*
 * Serves the hub's card-scan, queue-ticket and student-record commands. Scans and record requests
 * query the configured student database and reply to the caller with JSON or colon-separated text.
 * Ticket commands insert into and update per-office queue tables whose query names embed the
 * office id. TakeNumber, CallNext and the ticket-status replies share the static lastIssued,
 * firstCalled and lastCalled caches. A cached entry counts only while its Date equals today's
 * integer date; otherwise the value is read again from the database. Wait estimates divide the
 * seconds between the day's first and last call by the number of tickets called in between.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNet.SignalR;
using MySql.Data.MySqlClient;
using Jil;
using TLibs;

namespace QueueServer
{
    public partial class WebQueueServerHub : Hub
    {
        /// <summary>
        /// Builds the space-separated command text for a card lookup from the per-card-type table
        /// names in Program. InstanceClass cards omit the "s, " token and use card_where_instance.
        /// Every other type uses card_where_default. For a non-instance type the result reads
        /// "select_card s,  &lt;SiasDb&gt; &lt;id table&gt; &lt;sub table&gt; &lt;image table&gt;
        /// card_where_default &lt;condition&gt;", with two spaces after the comma.
        /// </summary>
        private string BuildCardQuery(byte cardType, string condition)
        {
            string dbname = Program.CardIdTables[cardType];
            string subname = Program.CardSubTables[cardType];
            string imgname = Program.CardImageTables[cardType];
            bool instanceClass = cardType == (int)Card.InstanceClass;
            string sout = instanceClass ? "" : "s, ";
            string where = instanceClass ? "card_where_instance" : "card_where_default";
            string format = string.Concat("select_card ", sout, " {0} {1} {2} {3} {4} {5}");
            return string.Format(format, Program.SiasDb, dbname, subname, imgname, where, condition);
        }

        /// <summary>
        /// ScanCard rand cardType looks up a card by the scanned number. When the card is found,
        /// the caller gets separate messages in this order: the card record as JSON, the balance,
        /// the photos for non-instance cards, then the person's ticket status. A miss replies
        /// info:card_not_found:&lt;rand&gt;:. The two arguments are parsed before the try, so a
        /// conversion failure there propagates out of the method instead of reaching ShowError.
        /// </summary>
        void ScanCard(string[] data)
        {
            ulong rand = Convert.ToUInt64(data[1]);
            byte cardType = Str.AsByte(data[2]);
            try
            {
                // card_limit is appended after the condition token. @rand carries the scanned
                // number as an unsigned 64-bit value.
                using (var reader = database.Read(BuildCardQuery(cardType, "card_by_rand") + " card_limit",
                                                  new MySqlParameter("@rand", MySqlDbType.UInt64) { Value = rand }))
                {
                    if (reader.Read())
                    {
                        // Column order follows the select: 0 id, 1 code, 2 name, 3 serial number,
                        // 4 photo (converted to uint), 5 image file name. GetValue on columns 4
                        // and 5 accepts whatever column type the query returns.
                        uint id = reader.GetUInt32(0);
                        SubRec rec = new SubRec
                        {
                            Id = id,
                            Code = reader.GetString(1),
                            Name = reader.GetString(2).TrimEnd(),
                            SerialNo = reader.GetUInt32(3),
                            RandNo = rand,
                            CardType = cardType,
                            Photo = Convert.ToUInt32(reader.GetValue(4)),
                            Filename = reader.GetValue(5).ToString()
                        };
                        // The serialized JSON is trimmed before the card: prefix is sent with it.
                        Clients.Caller.reply(MsgId(), "card:" + JSON.Serialize(rec, Options.Default).Trim());
                        // Each follow-up sends its own message with a fresh MsgId. SendBalance
                        // reports its own errors. SendPhotos has no catch, so a photo query
                        // failure lands in this method's catch after the card and balance were
                        // already sent, and the ticket status reply is then skipped.
                        SendBalance(id, cardType);
                        if (cardType != (int)Card.InstanceClass)
                        {
                            SendPhotos(id);
                        }
                        // The ticket status is looked up by today's date, so the scanning client
                        // learns whether this person already holds a ticket today.
                        Do_nC_R_Clear(id, cardType);
                    }
                    else
                    {
                        SendInfo(string.Concat("card_not_found:", rand, ":"));
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// ScanCardInfo is a lighter form of ScanCard. It reads only id, code and name through
        /// select_card_info and replies card_info:&lt;json&gt;. It sends no balance, photo or
        /// ticket follow-ups, and it trims Code as well as Name. A miss sends the same
        /// card_not_found info as ScanCard.
        /// </summary>
        void ScanCardInfo(string[] data)
        {
            ulong rand = Convert.ToUInt64(data[1]);
            byte cardType = Str.AsByte(data[2]);
            try
            {
                string dbname = Program.CardIdTables[cardType];
                using (var reader = database.Read(string.Format("select_card_info {0} {1}", Program.SiasDb, dbname),
                                                  new MySqlParameter("@rand", MySqlDbType.UInt64) { Value = rand }))
                {
                    if (reader.Read())
                    {
                        SubRec rec = new SubRec
                        {
                            Id = reader.GetUInt32(0),
                            Code = reader.GetString(1).TrimEnd(),
                            Name = reader.GetString(2).TrimEnd(),
                            CardType = cardType
                        };
                        Clients.Caller.reply(MsgId(), "card_info:" + JSON.Serialize(rec, Options.Default).Trim());
                    }
                    else
                    {
                        SendInfo(string.Concat("card_not_found:", rand, ":"));
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Collects every photo row for the person id into a list and sends it as one JSON array
        /// through the photos callback. A NULL or non-binary column value becomes a null entry
        /// because of the as cast. ExecCmdArray calls this directly as well as through ScanCard. It
        /// has no try/catch, so a query error propagates to whichever caller invoked it.
        /// </summary>
        private void SendPhotos(uint id)
        {
            List<byte[]> photos = new List<byte[]>();
            using (var reader = database.Read(string.Format("select_photos {0}", Program.SiasDb),
                                              new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id }))
            {
                while (reader.Read())
                {
                    photos.Add(reader.GetValue(0) as byte[]);
                }
            }
            Clients.Caller.photos(MsgId(), JSON.Serialize(photos, Options.Default).Trim());
        }

        /// <summary>
        /// Only data[3], the lane, is read. The method clears the caller's current queue id in
        /// memory, commits close_counter for the connection id, confirms with CloseCounter and
        /// tells Admin and Display clients that the lane went offline. If the connection is missing
        /// from clients, or has no Office because it is not a User, the first statement throws.
        /// ShowError then reports it before the database is touched.
        /// </summary>
        void CloseCounter(string[] data)
        {
            string lane = data[3];
            try
            {
                clients[Context.ConnectionId].Office.QueueId = 0;
                database.Commit("close_counter",
                    new MySqlParameter("@id", MySqlDbType.VarChar) { Value = Context.ConnectionId });
                Clients.Caller.update(MsgId(), nameof(CloseCounter));
                Broadcast("offline:" + lane, Role.Admin, Role.Display);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// The lock is static, so one instance is shared by every hub instance and every office.
        /// CallState.Update holds it only around the commit that marks a ticket as called.
        /// </summary>
        private static readonly TLock callLock = new TLock();

        /// <summary>CallNext officeId counter lane [flag]: the counter calls the office's next ticket.</summary>
        void CallNext(string[] data)
        {
            byte officeId = Str.AsByte(data[1]);
            // Flag is the optional fifth token and defaults to 0. Date is captured once for the
            // state lookup; the CalledRec below takes its own DateTime.Now.
            CallState state = new CallState
            {
                OfficeId = officeId,
                Counter = Convert.ToUInt16(data[2]),
                Lane = data[3],
                Flag = data.Length > 4 ? Convert.ToInt32(data[4]) : 0,
                Date = DateTime.Now,
                QueueParam = new MySqlParameter("@no", MySqlDbType.UInt32)
            };
            try
            {
                // Update reads the office's call state for today and, if a ticket is found, marks
                // it as called. QueueId stays 0 when no row is found, and that case ends here with
                // info:no_waiting:<office>.
                state.Update(callLock);
                if (state.QueueId == 0)
                {
                    SendInfo("no_waiting:" + officeId);
                    return;
                }
                // Called holds seconds since midnight; for example, 10:30:15 gives 37815. Wait
                // estimates subtract these values, so they compare only within one day, which the
                // Date checks in GetCalled keep.
                CalledRec called = new CalledRec { Date = DateTime.Now.ToInt(), QueueId = state.QueueId, Called = (int)DateTime.Now.TimeOfDay.TotalSeconds };
                // lastCalled always becomes this call. When neither the cache nor the database has
                // a first call for today, this call also becomes the first, so on the day's first
                // call first equals called.
                lastCalled[officeId] = called;
                CalledRec first = GetFirstCalled(officeId);
                if (first.Date == 0)
                {
                    first = called;
                    firstCalled[officeId] = called;
                }
                ClientRec rec;
                // Only a registered connection with an Office, which means a logged-in User, has
                // its current queue id updated in memory and persisted with update_counter. Other
                // callers still call the ticket.
                if (clients.TryGetValue(Context.ConnectionId, out rec) && rec.Office != null)
                {
                    rec.Office.QueueId = state.QueueId;
                    database.Commit("update_counter",
                        new MySqlParameter("@id", MySqlDbType.VarChar) { Value = Context.ConnectionId },
                        new MySqlParameter("@queueid", MySqlDbType.UInt32) { Value = state.QueueId });
                }
                UncalledRec issued = GetLastIssued(officeId);
                // This is the number of tickets still waiting behind the called one: the last
                // issued id minus the called id. For example, last issued 130 and called 124 give
                // 6. It is 0 when nothing was issued today.
                int waiting = issued.Date == 0 ? 0 : (int)(issued.QueueId - state.QueueId);
                // The message format is called:office:callTo:lane:counter:waiting. It goes to
                // Display clients, and also to not-yet-logged-in connections because Broadcast's
                // second role defaults to None. It also goes to every User of the same office.
                string output = string.Format("called:{0}:{1}:{2}:{3}:{4}", officeId, state.CallTo, state.Lane, state.Counter, waiting);
                Broadcast(output, Role.Display);
                SendToOffice(output, officeId);
                // A wait notice needs a next ticket beyond the called one and at least two
                // distinct calls today, which keeps the average spacing's divisor non-zero. Its
                // ahead argument is NextId minus QueueId, cast to byte.
                if (state.NextId > state.QueueId && called.QueueId > first.QueueId)
                {
                    SendWaitNotice(officeId, first.Called, called.Called, first.QueueId, called.QueueId, state.NextId, (byte)(state.NextId - state.QueueId));
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Replies ListOffices;id,name,laneLetter,maxNo,waiting;... with one group per office, for
        /// example ListOffices;3,Registrar,R,500,12. Each office's waiting table is created before
        /// its count for today is read, and an office with no count row reports 0. The office list
        /// is read before the try, so a failure there propagates instead of going to ShowError.
        /// Lane[0] on an empty lane throws inside the try.
        /// </summary>
        void ListOffices(string[] data)
        {
            string output = nameof(ListOffices);
            List<ClientRec> offices = new List<ClientRec>();
            using (var reader = database.Read("select_offices"))
            {
                while (reader.Read())
                {
                    offices.Add(new ClientRec
                    {
                        Office = new OfficeData
                        {
                            Id = reader.GetByte(0),
                            Name = reader.GetString(1),
                            Lane = reader.GetString(2),
                            MaxNo = reader.GetUInt32(3)
                        }
                    });
                }
            }

            // One date parameter instance is reused for every office's count query.
            MySqlParameter dateParam = new MySqlParameter("@date", MySqlDbType.Int32) { Value = DateTime.Now.ToInt() };
            try
            {
                foreach (var item in offices)
                {
                    output = string.Concat(output, ";", item.Office.Id, ",", item.Office.Name, ",", item.Office.Lane[0], ",", item.Office.MaxNo, ",");
                    database.Commit(string.Concat("create_queue_", item.Office.Id, "_waiting"));
                    using (var reader = database.Read(string.Concat("select_waiting_", item.Office.Id, "_count"), dateParam))
                    {
                        if (reader.Read())
                        {
                            output = output + Convert.ToInt32(reader.GetValue(0));
                        }
                        else
                        {
                            output = output + "0";
                        }
                    }
                }
                Clients.Caller.update(MsgId(), output);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// SendOfficeQueue code resolves the office by its code. It then replies queue;a,b,c;...
        /// with three string columns per queued row for today; the third column is trimmed. A
        /// lookup result that converts to 0, including null, replies info:office_not_found. The
        /// lookup itself runs outside the try.
        /// </summary>
        void SendOfficeQueue(string[] data)
        {
            string code = data[1];
            string output = "queue";
            ushort officeId = Convert.ToUInt16(database.GetStr("select_office_by_code",
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code }));
            if (officeId == 0)
            {
                SendInfo("office_not_found");
                return;
            }
            try
            {
                using (var reader = database.Read(string.Concat("select_queue_", officeId, "_list"),
                    new MySqlParameter("@date", MySqlDbType.Int32) { Value = DateTime.Now.ToInt() }))
                {
                    while (reader.Read())
                    {
                        output = string.Concat(output, ";", reader.GetString(0), ",", reader.GetString(1), ",", reader.GetString(2).Trim());
                    }
                }
                Clients.Caller.update(MsgId(), output);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// TakeNumber officeId name prefix cycle [personId cardType] issues the next ticket for an
        /// office. The person fields are read only when there are at least seven tokens; otherwise
        /// the ticket is anonymous, with person 0 and card type 0. A cycle of 0 becomes 1000.
        /// </summary>
        void TakeNumber(string[] data)
        {
            byte officeId = Str.AsByte(data[1]);
            string name = data[2];
            string prefix = data[3];
            uint cycle = Str.AsUInt(data[4]);
            if (cycle == 0u)
            {
                cycle = 1000;
            }
            uint personId;
            byte cardType;
            if (data.Length > 6)
            {
                personId = Str.AsUInt(data[5]);
                cardType = Str.AsByte(data[6]);
            }
            else
            {
                personId = 0;
                cardType = 0;
            }

            string ticket = "";
            int today = DateTime.Now.ToInt();
            MySqlParameter pid = new MySqlParameter("@person", MySqlDbType.UInt32) { Value = personId };
            MySqlParameter ptype = new MySqlParameter("@type", MySqlDbType.UByte) { Value = cardType };
            MySqlParameter pdate = new MySqlParameter("@date", MySqlDbType.Int32) { Value = today };
            MySqlParameter poffice = new MySqlParameter("@office", MySqlDbType.UByte) { Value = officeId };
            long lastId = 0;
            int rows = 0;
            try
            {
                // The insert reports the new row id through lastId. That id is the queue id, and
                // it is cached as today's last issued ticket right away, so CallNext's waiting
                // count includes it.
                database.Commit(string.Concat("insert_ticket_", officeId, "_entry"), ref lastId, ref rows, pid, ptype, pdate);
                uint queueId = Convert.ToUInt32(lastId);
                lastIssued[officeId] = new UncalledRec { Date = today, QueueId = queueId };

                using (var reader = database.Read(string.Concat("select_issued_", officeId, "_first"), pdate))
                {
                    if (reader.Read())
                    {
                        // The ticket number is the offset from today's first issued id, wrapped by
                        // cycle and counted from 1. For example, first id 500, queueId 523 and
                        // cycle 1000 give 23 % 1000 + 1 = 24, so prefix R yields R24; with cycle
                        // 10 the same ids yield R4. With no first-issued row the ticket stays
                        // empty, and the broadcasts below still go out.
                        ticket = prefix + ((queueId - reader.GetUInt32(0)) % cycle + 1).ToString();
                        database.Commit(string.Concat("update_queue_", officeId, "_ticket"),
                            new MySqlParameter("@ticket", MySqlDbType.VarChar) { Value = ticket },
                            new MySqlParameter("@no", MySqlDbType.UInt32) { Value = queueId });
                    }
                }

                int ahead, eta;
                // Both values come from the cached call history. ahead and eta stay 0 when nothing
                // was called today.
                EstimateWait(officeId, queueId, out ahead, out eta);
                // Admin and Display clients get issued:office:ticket:ahead:time:connection, with
                // the time in the server culture's default DateTime format. Users of the office
                // get waiting:ticket;ahead.
                Broadcast(string.Format("issued:{0}:{1}:{2}:{3}:{4}", officeId, ticket, ahead, DateTime.Now, Context.ConnectionId), Role.Admin, Role.Display);
                SendToOffice(string.Concat("waiting:", ticket, ";", ahead), officeId);

                // Only tickets tied to a person reply ticket:office:name:ticket:ahead:eta to the
                // caller, so anonymous tickets get no direct reply. A person's office is also
                // recorded in the card type's ticket table: insert when the select returns null,
                // update otherwise.
                if (personId > 0u)
                {
                    Clients.Caller.update(MsgId(), string.Format("ticket:{0}:{1}:{2}:{3}:{4}", officeId, name, ticket, ahead, eta));
                    string dbname = Program.CardIdTables[cardType];
                    if (database.GetStr(string.Format("select_{0}_ticket", dbname), pid) == null)
                    {
                        database.Commit(string.Format("insert_{0}_ticket", dbname), pid, poffice);
                    }
                    else
                    {
                        database.Commit(string.Format("update_{0}_ticket", dbname), pid, poffice);
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// ahead is the distance from the last called ticket; for example, queueId 115 after last
        /// called 110 gives 5. eta is a time of day in seconds since midnight: the average seconds
        /// per ticket between the first and last call, times ahead - 1, added to now. For example,
        /// first 100 called at 36000 and last 110 at 37200 give 1200 / 10 = 120 s per ticket, so
        /// the wait is 4 × 120 = 480 s. eta stays 0 without two distinct calls today.
        /// </summary>
        private void EstimateWait(byte officeId, uint queueId, out int ahead, out int eta)
        {
            CalledRec last = GetLastCalled(officeId);
            CalledRec first = GetFirstCalled(officeId);
            ahead = 0;
            eta = 0;
            if (last.Date != 0)
            {
                ahead = (int)(queueId - last.QueueId);
                if (first.Date != 0 && last.QueueId > first.QueueId)
                {
                    double span = (double)last.Called - (double)first.Called;
                    uint count = last.QueueId - first.QueueId;
                    double wait = (ahead - 1) * (span / count);
                    eta = (int)DateTime.Now.AddSeconds(wait).TimeOfDay.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Returns the cached record while it is from today. Otherwise it reads today's last issued
        /// id and caches it; a null result converts to 0. A 0 id returns a record with Date 0,
        /// which callers read as nothing issued. That record is not cached, so the next call
        /// queries again.
        /// </summary>
        private UncalledRec GetLastIssued(byte officeId)
        {
            int today = DateTime.Now.ToInt();
            UncalledRec rec;
            if (lastIssued.TryGetValue(officeId, out rec))
            {
                if (rec.Date == today)
                {
                    return rec;
                }
            }
            uint queueId = Convert.ToUInt32(database.GetStr(string.Concat("select_issued_", officeId, "_last"),
                new MySqlParameter("@date", MySqlDbType.Int32) { Value = today }));
            if (queueId == 0u)
            {
                return new UncalledRec { Date = 0, QueueId = 0 };
            }
            rec = new UncalledRec { Date = today, QueueId = queueId };
            lastIssued[officeId] = rec;
            return rec;
        }

        private CalledRec GetFirstCalled(byte officeId)
        {
            return GetCalled(officeId, firstCalled, "_first");
        }

        private CalledRec GetLastCalled(byte officeId)
        {
            return GetCalled(officeId, lastCalled, "_last");
        }

        /// <summary>
        /// This is the shared lookup behind GetFirstCalled and GetLastCalled. which picks the
        /// select_called_&lt;office&gt;_first or _last query, and cache picks the matching
        /// dictionary. A cached entry is used only when its Date is today, so yesterday's entries
        /// are replaced on first use each day. No row, or a 0 id, returns an all-zero record
        /// without caching it.
        /// </summary>
        private CalledRec GetCalled(byte officeId, ConcurrentDictionary<byte, CalledRec> cache, string which)
        {
            int today = DateTime.Now.ToInt();
            CalledRec rec;
            if (cache.TryGetValue(officeId, out rec))
            {
                if (rec.Date == today)
                {
                    return rec;
                }
            }
            uint queueId = 0;
            int called = 0;
            using (var reader = database.Read(string.Concat("select_called_", officeId, which),
                new MySqlParameter("@date", MySqlDbType.Int32) { Value = today }))
            {
                if (reader.Read())
                {
                    queueId = reader.GetUInt32(0);
                    called = reader.GetInt32(1);
                }
            }
            if (queueId == 0u)
            {
                return new CalledRec { Date = 0, QueueId = 0, Called = 0 };
            }
            rec = new CalledRec { Date = today, QueueId = queueId, Called = called };
            cache[officeId] = rec;
            return rec;
        }

        /// <summary>
        /// Finds who holds ticket queueId, the next ticket after the one just called. If that
        /// ticket is tied to a card, the method looks up the holder's contact by card type. A
        /// cardType of 0, from no row or an anonymous ticket, ends without a notice. Only a contact
        /// that starts with '0' gets wait_notice &lt;ahead&gt; &lt;HH:mm&gt; written through IPC.
        /// </summary>
        private void SendWaitNotice(byte officeId, int firstCalledAt, int lastCalledAt, uint firstNo, uint lastNo, uint queueId, byte ahead)
        {
            MySqlParameter pno = new MySqlParameter("@no", MySqlDbType.UInt32) { Value = queueId };
            uint personId = 0;
            byte cardType = 0;
            string target;
            using (var reader = database.Read(string.Concat("select_owner_", officeId, "_ticket"), pno))
            {
                if (reader.Read())
                {
                    personId = reader.GetUInt32(0);
                    cardType = reader.GetByte(1);
                }
            }
            if (cardType == 0)
            {
                return;
            }
            // The same parameter object, still named @no, is reused to pass the person id to the
            // contact query.
            pno.Value = personId;
            if (cardType == (int)Card.InstanceClass)
            {
                target = (database.GetStr(string.Format("select_contact_instance {0}", Program.SiasDb), pno) ?? string.Empty).TrimEnd();
            }
            else
            {
                target = (database.GetStr(string.Format("select_contact_default {0}", Program.SiasDb), pno) ?? string.Empty).TrimEnd();
            }
            if (target.Length != 0)
            {
                if (target[0] == '0')
                {
                    // The estimated time is ahead × the average seconds per called ticket, added
                    // to now. For example, ahead 3 at 120 s per ticket gives now plus 6 minutes.
                    // count is non-zero because CallNext calls this only when the last called id
                    // exceeds the first.
                    double span = (double)lastCalledAt - (double)firstCalledAt;
                    int count = (int)(lastNo - firstNo);
                    double wait = ahead * (span / count);
                    DateTime eta = DateTime.Now.AddSeconds(wait);
                    IPC.Write(target, string.Format("wait_notice {0} {1}", ahead.ToString(), eta.ToString("HH:mm")));
                }
            }
        }

        /// <summary>
        /// data[1] is the person id. data[2], the card type, is optional and defaults to 0.
        /// </summary>
        void nC_R_Clear(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            byte cardType = (byte)(data.Length < 3 ? 0 : Str.AsByte(data[2]));
            Do_nC_R_Clear(id, cardType);
        }

        /// <summary>
        /// Reports the person's ticket status as ticket:office:ticket:callTo:ahead:eta. The office
        /// comes from the card type's table, where null converts to 0, meaning no ticket. If
        /// today's ticket row for that office, person and type is missing, office is reset to 0, so
        /// the reply reads as no ticket with empty fields. The field order differs from
        /// TakeNumber's ticket reply, which carries the name second.
        /// </summary>
        void Do_nC_R_Clear(uint id, byte cardType)
        {
            MySqlParameter pid = new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id };
            MySqlParameter ptype = new MySqlParameter("@type", MySqlDbType.UByte) { Value = cardType };
            MySqlParameter pdate = new MySqlParameter("@date", MySqlDbType.Int32) { Value = DateTime.Now.ToInt() };
            try
            {
                string dbname = Program.CardIdTables[cardType];
                byte officeId = Convert.ToByte(database.GetStr(string.Format("select_{0}_office", dbname), pid));
                int ahead = 0, eta = 0;
                uint queueId = 0;
                string callTo = string.Empty, ticket = string.Empty;
                if (officeId > 0)
                {
                    using (var reader = database.Read(string.Concat("select_ticket_", officeId, "_join_", officeId, "_where"), pid, ptype, pdate))
                    {
                        if (reader.Read())
                        {
                            queueId = reader.GetUInt32(0);
                            callTo = reader.GetString(1);
                            ticket = reader.GetValue(2).ToString();
                            EstimateWait(officeId, queueId, out ahead, out eta);
                        }
                        else
                        {
                            officeId = 0;
                        }
                    }
                }
                Clients.Caller.update(MsgId(), string.Format("ticket:{0}:{1}:{2}:{3}:{4}", officeId, ticket, callTo, ahead, eta));
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// CancelTicket personId officeId commits update_queue_&lt;office&gt;_cancel and then
        /// clear_person_ticket for the person and today, and confirms with CancelTicket. One
        /// parameter array serves both commits.
        /// </summary>
        void CancelTicket(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            ushort officeId = Convert.ToUInt16(data[2]);
            try
            {
                MySqlParameter[] pars = new MySqlParameter[]
                {
                    new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id },
                    new MySqlParameter("@date", MySqlDbType.Int32) { Value = DateTime.Now.ToInt() }
                };
                database.Commit(string.Concat("update_queue_", officeId, "_cancel"), pars);
                database.Commit("clear_person_ticket", pars);
                Clients.Caller.update(MsgId(), nameof(CancelTicket));
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Builds one reply from two queries. Office columns go into five parallel sections, each
        /// opened by ';' and holding '|'-separated values, for example
        /// board|1|2;|Cashier|Registrar;|C|R;|500|300;|1|0. The queue part then adds ;&lt;field
        /// count&gt; followed by five ';'-separated values per row. If the office query fails, the
        /// method stops after ShowError without replying.
        /// </summary>
        void SendBoard(string[] data)
        {
            StringBuilder output = new StringBuilder("board");
            StringBuilder names = new StringBuilder(";");
            StringBuilder lanes = new StringBuilder(";");
            StringBuilder maxNos = new StringBuilder(";");
            StringBuilder states = new StringBuilder(";");
            try
            {
                using (var reader = database.Read("select_board_offices"))
                {
                    while (reader.Read())
                    {
                        output.Append("|" + reader.GetUInt16(0).ToString());
                        names.Append("|" + reader.GetString(1));
                        lanes.Append("|" + reader.GetString(2));
                        maxNos.Append("|" + reader.GetUInt32(3).ToString());
                        states.Append("|" + reader.GetByte(4).ToString());
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(e);
                return;
            }
            output.Append(names.ToString());
            output.Append(lanes.ToString());
            output.Append(maxNos.ToString());
            output.Append(states.ToString());
            try
            {
                using (var reader = database.Read("select_board_queue"))
                {
                    // FieldCount is sent ahead of the rows. The loop writes five values per row
                    // regardless of that count.
                    int fields = reader.FieldCount;
                    output.Append(string.Concat(";", fields));
                    while (reader.Read())
                    {
                        output.Append(string.Concat(";", reader.GetUInt32(0)));
                        output.Append(";" + reader.GetString(1).Trim());
                        output.Append(";" + reader.GetString(2).Trim());
                        output.Append(string.Concat(";", reader.GetByte(3)));
                        output.Append(string.Concat(";", reader.GetByte(4)));
                    }
                }
                Clients.Caller.update(MsgId(), output.ToString());
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        void RequestBalance(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            byte cardType = (byte)(data.Length < 3 ? 0 : Str.AsByte(data[2]));
            SendBalance(id, cardType);
        }

        /// <summary>
        /// Image-only cards reply balance:none. Other cards reply
        /// balance:&lt;balance&gt;:&lt;credit&gt;:&lt;days&gt;:&lt;due&gt;. Credit is read from the
        /// POS database only when Program.PosDb is non-empty; otherwise it stays 0. Decimals use
        /// the server's current culture format.
        /// </summary>
        private void SendBalance(uint id, byte cardType)
        {
            MySqlParameter pid = new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id };
            try
            {
                if (cardType == (int)Card.ImageOnly)
                {
                    Clients.Caller.reply(MsgId(), "balance:none");
                    return;
                }
                decimal balance = Convert.ToDecimal(database.GetStr(string.Format("select_balance {0}", Program.SiasDb), pid));
                decimal credit = 0m;
                if (Program.PosDb.Length != 0)
                {
                    credit = Convert.ToDecimal(database.GetStr(string.Concat("select_credit ", Program.PosDb, " by_person"), pid));
                }
                int days;
                decimal due;
                ComputeArrears(id, balance, out days, out due);
                Clients.Caller.reply(MsgId(), string.Format("balance:{0}:{1}:{2}:{3}", balance, credit, days, due));
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// days is -1 when the balance is not positive or the person has no account. Otherwise the
        /// first invoice row supplies due and days, every row adds to total, and any balance not
        /// covered by invoices is added to due. For example, balance 5000 with invoices 2000 (30
        /// days) and 1500 gives total 3500, so due = 2000 + 1500 = 3500. With no invoices, due
        /// equals the balance and days stays 0. On an error, the outputs keep their values so far.
        /// </summary>
        private void ComputeArrears(uint id, decimal balance, out int days, out decimal due)
        {
            days = 0;
            due = 0m;
            if (balance <= 0m)
            {
                days = -1;
                return;
            }
            MySqlParameter pid = new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id };
            try
            {
                uint account = Convert.ToUInt32(database.GetStr(string.Format("select_account {0}", Program.SiasDb), pid));
                if (account == 0u)
                {
                    days = -1;
                    return;
                }
                decimal total = 0m;
                using (var reader = database.Read(string.Format("select_invoices {0}", Program.SiasDb),
                    new MySqlParameter("@account", MySqlDbType.UInt32) { Value = account },
                    new MySqlParameter("@date", MySqlDbType.Int32) { Value = DateTime.Now.ToInt() - 10000 }))
                {
                    if (reader.Read())
                    {
                        due = reader.GetDecimal(0);
                        days = reader.GetInt32(1);
                        total += due;
                        while (reader.Read())
                        {
                            total += reader.GetDecimal(0);
                        }
                    }
                }
                due = due + (balance - total);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        void SendLedger(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            List<StudLedger> recs = new List<StudLedger>();
            MySqlParameter docParam = new MySqlParameter("@doc", MySqlDbType.Int32) { Value = 0 };
            int partType = (int)DocType.Billing;
            try
            {
                using (var reader = database.Read(string.Format("select_ledger {0}", Program.SiasDb),
                    new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id }))
                {
                    while (reader.Read())
                    {
                        int docNo = reader.GetInt32(0);
                        byte docType = reader.GetByte(1);
                        string partName = string.Empty;
                        if (docType == partType)
                        {
                            docParam.Value = docNo;
                            partName = (database.GetStr(string.Format("select_ledger_part {0}", Program.SiasDb), docParam) ?? string.Empty).TrimEnd();
                        }
                        recs.Add(new StudLedger
                        {
                            percd = Convert.ToString(reader.GetValue(2)),
                            docno = docNo,
                            doctype = docType,
                            date = reader.GetInt32(3),
                            amount = reader.GetDecimal(4),
                            partname = partName
                        });
                    }
                }
                Clients.Caller.ledger(MsgId(), JSON.Serialize(recs, Options.Default).Trim());
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Sends the person's grade rows as JSON through the grades callback. excavg is true only
        /// when column 3 equals 1.
        /// </summary>
        void SendGrades(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            List<GradeRec> recs = new List<GradeRec>();
            try
            {
                using (var reader = database.Read(string.Format("select_grades {0}", Program.SiasDb),
                    new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id }))
                {
                    while (reader.Read())
                    {
                        recs.Add(new GradeRec
                        {
                            percd = Convert.ToString(reader.GetValue(0)),
                            code = reader.GetString(1).TrimEnd(),
                            name = reader.GetString(2).TrimEnd(),
                            excavg = reader.GetByte(3) == 1,
                            grade = reader.GetUInt16(4),
                            units = reader.GetUInt16(5),
                            remark = reader.GetByte(6),
                            prerem = reader.GetByte(7)
                        });
                    }
                }
                Clients.Caller.grades(MsgId(), JSON.Serialize(recs, Options.Default).Trim());
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// Reads the person's current term first, then the schedule for that term. After the first
        /// row of a class, consecutive rows with the same class id carry only ClassId, SchNm and
        /// CallNm, with blank code and subject fields. For example, class 12 with two meeting rows
        /// sends its code and subject once. previous starts at 0, so the first row is full unless
        /// its class id is 0.
        /// </summary>
        void SendSchedule(string[] data)
        {
            uint id = Str.AsUInt(data[1]);
            List<ClassSchedRec> recs = new List<ClassSchedRec>();
            try
            {
                MySqlParameter pid = new MySqlParameter("@person", MySqlDbType.UInt32) { Value = id };
                ushort term = Convert.ToUInt16(database.GetStr(string.Format("select_term {0}", Program.SiasDb), pid));
                using (var reader = database.Read(string.Format("select_schedule {0}", Program.SiasDb), pid,
                    new MySqlParameter("@term", MySqlDbType.UInt16) { Value = term }))
                {
                    uint previous = 0;
                    while (reader.Read())
                    {
                        uint classId = reader.GetUInt32(0);
                        bool same = classId == previous;
                        recs.Add(new ClassSchedRec
                        {
                            ClassId = classId,
                            ClassCd = same ? string.Empty : reader.GetString(1),
                            SubjCode = same ? string.Empty : reader.GetString(2),
                            SubjName = same ? string.Empty : reader.GetString(3),
                            SchNm = reader.GetString(4),
                            CallNm = reader.GetString(5)
                        });
                        previous = classId;
                    }
                }
                Clients.Caller.schedule(MsgId(), JSON.Serialize(recs, Options.Default).Trim());
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }
    }
}
