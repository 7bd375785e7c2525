/*
 * Checks that the info endpoints answer OK with the expected bodies, using the version assigned
 * during Server setup.
 */
using System;
using System.Net;
using Xunit;

namespace QueueServer.Tests
{
    public class ServerInfoTests
    {
        [Fact]
        public void VersionDateAndCompanyAnswer()
        {
            Assert.Equal((HttpStatusCode.OK, "\"3.3.7.20\""), Server.Get("version"));
            // Compared with the local date formatted as yyyyMMdd.
            Assert.Equal((HttpStatusCode.OK, DateTime.Now.ToString("yyyyMMdd")), Server.Get("date"));
            Assert.Equal((HttpStatusCode.OK, "[\"company\"]"), Server.Get("company"));
            Assert.Equal((HttpStatusCode.OK, "\"\""), Server.Get("enableimportdata"));
            // Only the end of the QueryVerify body is checked.
            Assert.EndsWith(",\"queueserver\",\"queueserver\"]", Server.Post("QueryVerify", "{}").Item2);
        }
    }
}
