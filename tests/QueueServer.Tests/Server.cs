/*
 * Builds one in-process HttpClient over the Web API routes, first pointing both program database
 * settings at the test database, and shares it across every test. Get and Post block on each
 * request and return the status with the body text, while Product writes rows directly through a
 * TConnection. Conn reads the lazy client first, so setup always runs before database access.
 * Parallelization is disabled for the assembly, so tests sharing this static state and database
 * run one at a time.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using MySql.Data.MySqlClient;
using QueueServer;
using TLibs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QueueServer.Tests
{
    /// <summary>
    /// The Web API as the program joins it (WebApiConfig.Register: attribute and convention routes,
    /// filters), served in memory, over the MariaDB that the test command started.
    /// </summary>
    public static class Server
    {
        public const string Db = "Server=127.0.0.1;Port=3306;Database=queueserver;Uid=queue;Pwd=queue-pass;SslMode=Disabled;Allow User Variables=true;CharSet=utf8mb4";
        /// <summary>
        /// Lazy runs the setup at most once, on the first read of Client, Init or Conn.
        /// </summary>
        private static readonly Lazy<HttpClient> client = new Lazy<HttpClient>(() =>
        {
            // Assigned before the configuration is built, so these values are in place before any
            // request runs.
            Program.SiasDb = Program.PosDb = Db;
            TApp.Version = "3.3.7.20";
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // Completes route and filter setup here, so configuration errors surface on first use
            // instead of inside a request.
            config.EnsureInitialized();
            // The trailing slash makes relative actions such as "version" append to this path
            // instead of replacing its last segment.
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/api/Table/") };
        });

        public static HttpClient Client => client.Value;

        public static void Init() => Assert.NotNull(client.Value);

        /// <summary>
        /// Reading client.Value forces setup; each read returns a new TConnection.
        /// </summary>
        public static TConnection Conn => client.Value == null ? null : new TConnection(Db);

        public static (HttpStatusCode, string) Post(string action, string json, bool admin = false)
        {
            // A null json is sent as an empty body.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, action) { Content = new StringContent(json ?? "", Encoding.UTF8, "application/json") };
            if (admin)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
            // Blocking on Result means request failures arrive wrapped in an AggregateException.
            HttpResponseMessage response = Client.SendAsync(request).Result;
            // A response without content yields a null body.
            return (response.StatusCode, response.Content?.ReadAsStringAsync().Result);
        }

        public static (HttpStatusCode, string) Get(string action)
        {
            HttpResponseMessage response = Client.GetAsync(action).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A new product row; its Id.</summary>
        public static uint Product(string code, string name, uint parent = 0)
        {
            Conn.ExecNonQuery("INSERT INTO products (Code,Name,Parent) VALUES (@c,@n,@p)", out long id, out int _,
                new MySqlParameter("@c", code), new MySqlParameter("@n", name), new MySqlParameter("@p", parent));
            // The id reported through the out parameter is narrowed to uint.
            return (uint)id;
        }

        /// <summary>
        /// Adds 8 hex characters from a new GUID, e.g. "p" plus 8 characters, so repeated runs on
        /// the same database get distinct values.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
