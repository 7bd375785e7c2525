/*
 * Drives the queue hub the way its clients do. Connect registers a connection, Send invokes
 * ExecCmd with one text command, and Messages drains what a connection received since its last
 * poll as "method text" lines. Tests insert users of chosen roles, log them in over the hub, and
 * check which connections receive each broadcast. Connect calls Init and drains the queue right
 * after login, so later assertions see only new traffic. The SMS tests at the end read what the
 * EMS server logged through ProgramTests.EmsLog.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json.Linq;
using Xunit;
using static QueueServer.Tests.Server;

namespace QueueServer.Tests
{
    /// <summary>The hub driven through the SignalR stand-in, as its clients drive it.</summary>
    public class HubTests
    {
        /// <summary>
        /// Every helper uses this hub name; the broadcast test instead uses the separate hub named
        /// TY.
        /// </summary>
        const string HubName = "WebQueueServerHub";

        /// <summary>
        /// Opens a connection and, when given a login in the form "code password L1", logs in. It
        /// then drains the queue, so callers start with no pending messages, including the config,
        /// time and settings messages sent on connect.
        /// </summary>
        static string Connect(string login = null)
        {
            Init();
            string id = Hub.Connect(HubName);
            if (login != null)
                Send(id, "Login " + login);
            Messages(id);
            return id;
        }

        /// <summary>
        /// A command is one space-separated string wrapped in a one-element JSON array, which is
        /// the only argument ExecCmd receives.
        /// </summary>
        static void Send(string id, string command) => Hub.Invoke(HubName, id, "ExecCmd", new JArray(command));

        /// <summary>What came to the connection since the last call, as "method text".</summary>
        static List<string> Messages(string id) => Hub.Poll(id).Select(m => m.Method + " " + m.Args.Last()).ToList();

        /// <summary>
        /// Inserts a user with a unique code, the given role and office, and the password stored as
        /// md5 of pw. It returns the matching login line "code pw L1". The tests hold role 3
        /// connections as guards, role 4 as displays and role 2 as clerks.
        /// </summary>
        static string User(byte role, byte office = 0)
        {
            string code = Unique("h");
            Conn.ExecSql("INSERT INTO users (Code, Role, Office, Password) VALUES (@c, @r, @o, md5('pw'))", code, role, office);
            return code + " pw L1";
        }

        [Fact]
        public void ConnectSendsConfigTimeAndSettingsAndDisconnectCleansTheDevice()
        {
            // Uses Init and Hub.Connect directly instead of Connect, so the messages sent on
            // connect are still pending and can be checked.
            Init();
            string id = Hub.Connect(HubName);
            List<string> messages = Messages(id);
            Assert.StartsWith("reply config:queueserver:", messages[0]);
            Assert.StartsWith("reply time:", messages[1]);
            // Config and time are followed by three settings messages. Splitting on ':' and ';'
            // takes the name, so "update setting:footer;x" yields footer.
            Assert.Equal(new[] { "title", "footer", "notice" }, messages.Skip(2).Select(m => m.Split(':', ';')[1]));
            string footer = Unique("f");
            // Before login the save is refused with not_allowed and nothing is stored; a fresh
            // connection confirms this by not receiving the new footer.
            Send(id, "SaveSetting footer " + footer);
            Assert.Equal(new[] { "notify info:not_allowed:SaveSetting" }, Messages(id));
            Assert.DoesNotContain("update setting:footer;" + footer, Messages(Hub.Connect(HubName)));
            Send(id, "Login admin admin L1");
            Messages(id);
            Send(id, "SaveSetting footer " + footer);
            // After login, neither the valid save nor the invalid setting name sends the sender
            // any message. Only the valid one reaches a new connection.
            Send(id, "SaveSetting bad-name x");
            Assert.Empty(Messages(id));
            Assert.Contains("update setting:footer;" + footer, Messages(Hub.Connect(HubName)));
            // Connecting records the connection id in check_device, and Disconnect removes that
            // row.
            Assert.NotNull(Conn.GetStr("SELECT id FROM check_device WHERE id=@id", new MySql.Data.MySqlClient.MySqlParameter("@id", id)));
            Hub.Disconnect(HubName, id);
            Assert.Null(Conn.GetStr("SELECT id FROM check_device WHERE id=@id", new MySql.Data.MySqlClient.MySqlParameter("@id", id)));
        }

        [Fact]
        public void AfterInitializeRestoresTheSavedClientsAndDropsOldOnes()
        {
            string restored = Connect(), sender = Connect("admin admin L1");
            // REPLACE gives the restored id today's ed value and a made-up device a far older one.
            // AfterInitialize is then expected to keep the first and delete the second.
            Conn.ExecSql("REPLACE INTO check_device (id, roleid, ed) VALUES (@a, 1, @t), ('old-device', 1, 20000101)", restored, System.DateTime.Now.ToString("yyyyMMdd"));
            WebQueueServerHub.AfterInitialize();
            Assert.Null(Conn.GetStr("SELECT id FROM check_device WHERE id='old-device'"));
            // Deleting a nonexistent id still broadcasts user_deleted. The restored connection
            // receives it, which shows it was registered again with role 1.
            Send(sender, "DeleteUser 999999");
            Assert.Equal(new[] { "update user_deleted:999999" }, Messages(restored));
        }

        [Fact]
        public void LoginAnswersEachRoleAndRefusesABadPassword()
        {
            string id = Connect();
            Send(id, "Login admin admin L1");
            // The login reply lists a number, the role and the office, then two empty fields. For
            // admin that is 1, 1 and 0.
            Assert.Equal(new[] { "update login:1:1:0::" }, Messages(id));
            // Replacing the trailing L1 with X still logs in, and the reply shows role 4.
            Send(id, "Login " + User(4).Replace("L1", "X"));
            Assert.Matches(@"^update login:\d+:4:0::$", Messages(id).Single());
            Send(id, "Login admin wrong L1");
            Assert.Equal(new[] { "notify info:login_failed" }, Messages(id));
        }

        [Fact]
        public void UsersAreSavedResetAndDeletedWithBroadcastsToAdminsAndGuards()
        {
            string admin = Connect("admin admin L1"), guard = Connect(User(3)), display = Connect(User(4));
            string code = Unique("n");
            // SaveUser with id 0 creates a user. The fields are the code, a two-word name, role 2,
            // office 0 and the plain password.
            Send(admin, $"SaveUser 0 {code} Nina Cruz 2 0 secret");
            string id = Conn.GetStr("SELECT Id FROM users WHERE Code=@c AND Password=md5('secret')", new MySql.Data.MySqlClient.MySqlParameter("@c", code));
            string saved = $"update user:{id}:{code}:Nina Cruz:2:0";
            // The saved user reaches the admin and the role 3 connection but not the role 4
            // connection.
            Assert.Equal(new[] { saved }, Messages(admin));
            Assert.Equal(new[] { saved }, Messages(guard));
            Assert.Empty(Messages(display));
            Send(admin, $"ResetPassword {id}");
            // The reset reply carries the new plain password after the prefix, and the database
            // check compares it through md5.
            string password = Messages(admin).Single().Substring("update password:".Length);
            Assert.NotNull(Conn.GetStr($"SELECT Id FROM users WHERE Id={id} AND Password=md5(@p)", new MySql.Data.MySqlClient.MySqlParameter("@p", password)));
            Send(admin, $"DeleteUser {id}");
            Assert.Equal(new[] { $"update user_deleted:{id}" }, Messages(guard));
            Assert.Null(Conn.GetStr($"SELECT Id FROM users WHERE Id={id}"));
        }

        [Fact]
        public void OfficesAreSavedAndTheirStateBroadcastToDisplays()
        {
            string admin = Connect("admin admin L1"), display = Connect(User(4));
            // REPLACE forces office 200 into a known row so that reruns start from the same state.
            Conn.ExecSql("REPLACE INTO offices (Id, Name, Code, MaxNo, State) VALUES (200, 'Desk', 'W', 10, 1)");
            // SaveOffice takes the id, a two-word name, the code, the maximum number and the
            // state; displays receive the whole row.
            Send(admin, "SaveOffice 200 Returns Desk W 50 1");
            Assert.Equal(new[] { "update office:200:Returns Desk:W:50:1" }, Messages(display));
            // SetOfficeState adds a counter label before the state. State 0 is written to the
            // offices row.
            Send(admin, "SetOfficeState 200 Returns Desk W W1 0");
            Assert.Equal(new[] { "update office_state:200:Returns Desk:W:W1:0" }, Messages(display));
            Assert.Equal("0", Conn.GetStr("SELECT State FROM offices WHERE Id=200"));
            Send(admin, "SendBoard");
            Assert.Contains("|200", Messages(admin).Last());
            // After the delete, asking for the W queue answers office_not_found.
            Send(admin, "DeleteOffice 200");
            Assert.Equal(new[] { "update office_deleted:200" }, Messages(display));
            Send(admin, "SendOfficeQueue W");
            Assert.Equal("notify info:office_not_found", Messages(admin).Last());
        }

        [Fact]
        public void NoticesAlertsAndTimeReachTheirRoles()
        {
            string admin = Connect("admin admin L1"), guard = Connect(User(3)), display = Connect(User(4));
            // A notice reaches displays but not guards, while an alert reaches both.
            Send(admin, "SendNotice hello all");
            Assert.Equal(new[] { "update notice:hello all" }, Messages(display));
            Assert.Empty(Messages(guard));
            Send(admin, "SendAlert fire exit");
            Assert.Equal(new[] { "update alert:fire exit" }, Messages(guard));
            Assert.Equal(new[] { "update alert:fire exit" }, Messages(display));
            Send(admin, "ServerTime");
            Assert.StartsWith("reply time:", Messages(admin).Single());
        }

        [Fact]
        public void TheTestHubBroadcastsToEveryone()
        {
            Init();
            // Two connections on the TY hub; the text sent by one is expected at the other as
            // addNewMessageToMePage.
            string one = Hub.Connect("TY"), other = Hub.Connect("TY");
            Hub.Invoke("TY", one, "Test", new JArray("hi"));
            Assert.Equal(new[] { "addNewMessageToMePage hi" }, Messages(other));
        }

        [Fact]
        public void ClosingACounterTellsTheAdminsAndDisplays()
        {
            // User(2, 1) is a clerk of office 1. Closing counter C3 answers that clerk and tells
            // displays that C3 is offline.
            string display = Connect(User(4)), user = Connect(User(2, 1));
            Send(user, "CloseCounter 1 3 C3");
            Assert.Equal(new[] { "update CloseCounter" }, Messages(user));
            Assert.Equal("update offline:C3", Messages(display).Last());
        }

        [Fact]
        public void TicketsAreIssuedCalledCancelledAndListed()
        {
            // NewOffice gives each run a fresh office and code, so ticket numbers for that office
            // start at 1.
            string admin = Connect("admin admin L1"), display = Connect(User(4)), code = Unique("Q"), office = NewOffice(admin, code);
            Messages(display);
            // Connecting a clerk of the office announces it to displays as the office code
            // followed by the counter label.
            string clerk = Connect(User(2, byte.Parse(office)));
            Assert.Equal($"update online:{code}L1", Messages(display).Single());
            Send(clerk, $"TakeNumber {office} Desk Q 0");
            Send(clerk, $"TakeNumber {office} Desk Q 0");
            // Two TakeNumber calls give Q1 and then Q2, each reported to the taker with ";0".
            Assert.Equal(new[] { "update waiting:Q1;0", "update waiting:Q2;0" }, Messages(clerk));
            Send(clerk, $"CallNext {office} 2 L1");
            // The first call takes Q1; the called message lists the office, Q1, the counter L1,
            // the passed 2 and then 1.
            Assert.Equal($"update called:{office}:Q1:L1:2:1", Messages(display).Last());
            // The longer form ties this third ticket to 7. nC_R_Clear 7 1 then reports it to the
            // admin as Q3.
            Send(clerk, $"TakeNumber {office} Ann Q 0 7 1");
            Send(admin, "nC_R_Clear 7 1");
            Assert.Equal($"update ticket:{office}:Q3::2:0", Messages(admin).Last());
            Send(admin, $"CancelTicket 7 {office}");
            Send(admin, "ListOffices");
            // The office list entry is id, name, code, the maximum 100 from NewOffice and state 1.
            Assert.Contains($";{office},Desk,Q,100,1", Messages(admin).Last());
            Send(admin, $"SendOfficeQueue {code}");
            // The queue shows Q1 with its counter and call time, and Q2 with empty fields; the
            // cancelled Q3 is absent.
            Assert.Matches(@"^update queue;Q1,L1,\d\d:\d\d;Q2,,$", Messages(admin).Last());
            // The first call takes Q2, and the second finds nothing waiting.
            Send(clerk, $"CallNext {office} 2 L1");
            Send(clerk, $"CallNext {office} 2 L1");
            Assert.Equal($"notify info:no_waiting:{office}", Messages(clerk).Last());
        }

        [Fact]
        public void TheBoardListsACallingCounterUntilItCloses()
        {
            string admin = Connect("admin admin L1"), code = Unique("B"), office = NewOffice(admin, code);
            string clerk = Connect(User(2, byte.Parse(office)));
            Send(clerk, $"TakeNumber {office} Desk B 0");
            Send(clerk, $"CallNext {office} 3 L1");
            Send(admin, "SendBoard");
            // While the clerk is calling, the board ends with the entry for that office's counter;
            // after CloseCounter that entry is gone.
            Assert.EndsWith($";1;{code}L1;Desk;{office};2", Messages(admin).Last());
            Send(clerk, $"CloseCounter {office} 3 L1");
            Send(admin, "SendBoard");
            Assert.DoesNotContain(code + "L1;", Messages(admin).Last());
        }

        /// <summary>
        /// Creates an office through SaveOffice with id 0, name Desk and maximum 100, then reads
        /// its id back by the unique code.
        /// </summary>
        static string NewOffice(string admin, string code)
        {
            Send(admin, $"SaveOffice 0 Desk {code} 100 1");
            return Conn.GetStr("SELECT Id FROM offices WHERE Code=@c", new MySql.Data.MySqlClient.MySqlParameter("@c", code));
        }

        [Fact]
        public void ScanningACardAnswersThePersonBalancePhotosAndTicket()
        {
            string guard = Connect();
            // Card 1234567890 belongs to person 1. The reply arrives as four messages in order:
            // card record, balance, photos, ticket.
            Send(guard, "ScanCard 1234567890 1");
            List<string> messages = Messages(guard);
            Assert.StartsWith("reply card:{\"Id\":1,\"Code\":\"S0001\",\"Name\":\"Ann Lee\",\"SerialNo\":1001,", messages[0]);
            Assert.Matches(@"^reply balance:1500\.00:200\.00:\d+:1000\.00$", messages[1]);
            Assert.Equal("photos [\"iVBORw0KGgo=\"]", messages[2]);
            Assert.StartsWith("update ticket:", messages[3]);
            Send(guard, "ScanCard 555 1");
            // An unknown card number answers card_not_found with the number and an empty trailing
            // field.
            Assert.Equal(new[] { "notify info:card_not_found:555:" }, Messages(guard));
            Send(guard, "ScanCardInfo 9876543210 1");
            Assert.StartsWith("reply card_info:{\"Id\":2,\"Code\":\"S0002\",\"Name\":\"Ben Cruz\"", Messages(guard).Single());
            Send(guard, "RequestBalance 2 1");
            // The balance reply for person 2 is expected to be 0:0:-1:0.
            Assert.Equal(new[] { "reply balance:0:0:-1:0" }, Messages(guard));
        }

        [Fact]
        public void PersonRecordsComeFromTheSchoolRecords()
        {
            string id = Connect();
            // All four requests go out before the single drain, so replies come back in send
            // order: ledger, grades, schedule, options.
            Send(id, "SendLedger 1");
            Send(id, "SendGrades 1");
            Send(id, "SendSchedule 1");
            Send(id, "SendOptions");
            List<string> messages = Messages(id);
            Assert.Contains("\"docno\":11,\"doctype\":2,\"amount\":-500.00,\"partname\":\"First part\"", messages[0]);
            Assert.Contains("\"code\":\"MATH1\",\"name\":\"Algebra\",\"grade\":92", messages[1]);
            Assert.Contains("{\"ClassId\":7,\"ClassCd\":\"\",\"SubjCode\":\"\",\"SubjName\":\"\",\"SchNm\":\"WED 08:00\"", messages[2]);
            Assert.Equal("options {\"school\":\"North High\",\"year\":\"2026\"}", messages[3]);
        }

        [Fact]
        public void TheNextCallSendsTheWaitNoticeToTheMobileOfAPersonsTicket()
        {
            // The SMS goes to the EMS server at this URL, whose log EmsLog reads.
            Program.EmsServerUrl = "http://127.0.0.1:8091";
            string admin = Connect("admin admin L1"), office = NewOffice(admin, Unique("R"));
            // Two tickets without a person come first, then one for person 1 and one for person 3.
            // Two calls leave person 1's ticket next, and the wait notice "wait_notice 1 hh:mm" is
            // expected at that person's mobile.
            Send(admin, $"TakeNumber {office} Desk R 0");
            Send(admin, $"TakeNumber {office} Desk R 0");
            Send(admin, $"TakeNumber {office} Ann R 0 1 1");
            Send(admin, $"TakeNumber {office} Nobody R 0 3 1");
            Send(admin, $"CallNext {office} 1 L1");
            Send(admin, $"CallNext {office} 1 L1");
            Assert.Matches(@"^/api/admin/adminsms \{""Item1"":""09171234567"",""Item2"":""wait_notice 1 \d\d:\d\d""\}$", ProgramTests.EmsLog("wait_notice"));
            Messages(admin);
            // This call leaves person 3's ticket next, and no error message may reach the admin.
            Send(admin, $"CallNext {office} 1 L1");
            Assert.DoesNotContain(Messages(admin), message => message.StartsWith("notify error"));
        }

        [Fact]
        public void TheFirstCallOfTheDaySendsNoNoticeAndNoError()
        {
            Program.EmsServerUrl = "http://127.0.0.1:8091";
            string admin = Connect("admin admin L1"), office = NewOffice(admin, Unique("F"));
            Send(admin, $"TakeNumber {office} Desk F 0");
            Send(admin, $"TakeNumber {office} Ann F 0 1 1");
            // Counts the log lines before the call; an equal count afterwards means no notice was
            // sent.
            int notices = System.IO.File.ReadAllLines("/tmp/queueserver-ems.log").Length;
            Messages(admin);
            // The first call takes the ticket without a person and leaves person 1's ticket next.
            // The test expects neither an error nor a new log line.
            Send(admin, $"CallNext {office} 1 L1");
            Assert.DoesNotContain(Messages(admin), message => message.StartsWith("notify error"));
            Assert.Equal(notices, System.IO.File.ReadAllLines("/tmp/queueserver-ems.log").Length);
        }
    }
}
