/*
 * Checks the calls to the EMS server. ResetSerial and SendSms post JSON to admin paths, and the
 * result is confirmed by polling the server's log. An unreachable server lets HttpRequestException
 * reach the caller.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using TW;
using Xunit;

namespace QueueServer.Tests
{
    public class ProgramTests
    {
        /// <summary>What the EMS stand-in that the test command started has printed.</summary>
        internal static string EmsLog(string wanted)
        {
            // Polls up to 50 times at 100 ms intervals, so about five seconds. It returns the
            // newest log line that contains the text, or null if none appears.
            for (int i = 0; i < 50; i++)
            {
                string line = File.ReadAllLines("/tmp/queueserver-ems.log").LastOrDefault(l => l.Contains(wanted));
                if (line != null)
                    return line;
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void ResetSerialAndSendSmsPostToTheEmsServer()
        {
            // The base URL ends with a slash here, and the logged path still begins with a single
            // "/api".
            Program.EmsServerUrl = "http://127.0.0.1:8091/";
            Program.ResetSerial(123456, 42, 7);
            Assert.Equal("/api/admin/resetserial {\"SerialNo\":123456,\"Id\":42,\"CardType\":7}", EmsLog("123456"));
            string message = "wait " + System.Guid.NewGuid();
            Program.SendSms("09171234567", message);
            Assert.Equal("/api/admin/adminsms {\"Item1\":\"09171234567\",\"Item2\":\"" + message + "\"}", EmsLog(message));
        }

        [Fact]
        public void AnEmsServerThatIsDownSurfacesTheTransportError()
        {
            // Port 1 is expected to refuse the connection, so both calls throw instead of
            // returning.
            Program.EmsServerUrl = "http://127.0.0.1:1";
            Assert.Throws<HttpRequestException>(() => Program.SendSms("0917", "x"));
            Assert.Throws<HttpRequestException>(() => Program.ResetSerial(1, 1, 1));
        }

        [Fact]
        public void TwCheckSquareDatabaseSearchAndVersion()
        {
            Assert.Equal(16, TX.PB.CheckSquare(10));
            Assert.Equal(9, TX.PB.CheckSquare(9));
            Assert.Equal(5, new TX().ChangeDatabaseSearch(5));
            Assert.Equal("1.0", new TX.TY().Version);
        }
    }
}
