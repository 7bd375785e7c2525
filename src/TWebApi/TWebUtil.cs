/*
 * Holds the helpers the Web API controllers share. Three parallel tables, indexed by
 * RequestParam.Type, give each parameter its MySQL type, its parsed value and its emptiness test.
 * A concurrent registry keyed by id holds progress records that one request sets and another
 * reads. The rest reads JSON request bodies, writes JSON responses, and turns exceptions and dates
 * into text.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using TLibs;

namespace TWebApi
{
    /// <summary>
    /// A snapshot of progress: SetProgress stores a new record each time, so a record already
    /// fetched keeps its old numbers.
    /// </summary>
    public class ProgressRec
    {
        public uint Index;
        public uint MaxIndex;
    }

    public static class TWebUtil
    {
        public static readonly Jil.Options JO = Jil.Options.ISO8601IncludeInherited;

        /// <summary>RequestParam.Type: 0 text, 1 int, 2 long, 3 decimal, 4 double, 5 date and time.</summary>
        public static readonly MySqlDbType[] SqlDataTypes = { MySqlDbType.VarChar, MySqlDbType.Int32, MySqlDbType.Int64, MySqlDbType.Decimal, MySqlDbType.Double, MySqlDbType.DateTime };

        /// <summary>
        /// Same index order as SqlDataTypes. Numbers and dates parse with the invariant culture, so
        /// "1.5" is read the same on any server locale.
        /// </summary>
        public static readonly Func<string, object>[] ParamValue =
        {
            v => v,
            v => int.Parse(v, CultureInfo.InvariantCulture),
            v => long.Parse(v, CultureInfo.InvariantCulture),
            v => decimal.Parse(v, CultureInfo.InvariantCulture),
            v => double.Parse(v, CultureInfo.InvariantCulture),
            v => DateTime.Parse(v, CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Index 1 and 2 compare text, so "0" is empty but "00" is not. Index 3 and 4 parse first,
        /// so "0.00" counts as empty.
        /// </summary>
        public static readonly Func<string, bool>[] ParamEmpty =
        {
            string.IsNullOrEmpty,
            v => string.IsNullOrEmpty(v) || v == "0",
            v => string.IsNullOrEmpty(v) || v == "0",
            v => string.IsNullOrEmpty(v) || decimal.Parse(v, CultureInfo.InvariantCulture) == 0,
            v => string.IsNullOrEmpty(v) || double.Parse(v, CultureInfo.InvariantCulture) == 0,
            string.IsNullOrEmpty
        };

        private static readonly ConcurrentDictionary<int, ProgressRec> progress = new ConcurrentDictionary<int, ProgressRec>();

        public static ProgressRec GetProgressRec(int id) => progress.TryGetValue(id, out ProgressRec rec) ? rec : null;

        /// <summary>
        /// Replaces any record under the id rather than changing it in place.
        /// </summary>
        public static void SetProgress(int id, uint index, uint maxIndex) => progress[id] = new ProgressRec { Index = index, MaxIndex = maxIndex };

        public static void EndProgress(int id) => progress.TryRemove(id, out ProgressRec _);

        /// <summary>
        /// Produces the text form MySQL takes for DATETIME, e.g. "2020-01-31 13:05:00", whatever
        /// the culture.
        /// </summary>
        public static string ConvertDateTime(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        public static async Task<T> RequestJson<T>(this HttpRequestMessage request)
        {
            return JsonConvert.DeserializeObject<T>(await request.Content.ReadAsStringAsync());
        }

        public static IHttpActionResult OkJson<T>(T value) => Text(HttpStatusCode.OK, Jil.JSON.Serialize(value), "application/json");

        private static IHttpActionResult Text(HttpStatusCode status, string text, string mediaType)
        {
            return new ResponseMessageResult(new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, mediaType) });
        }

        /// <summary>
        /// Reads the JSON body into requestParam. An empty or unreadable body answers false, with the reason in
        /// errorMessage when checkEmpty asks for one.
        /// </summary>
        public static bool GetSimpleRequestInput<T>(this ApiController controller, out T requestParam, bool checkEmpty, out string errorMessage)
        {
            requestParam = default(T);
            errorMessage = string.Empty;
            try
            {
                HttpContent content = controller.Request.Content;
                // The read runs on the thread pool and the caller blocks on Result until the whole
                // body is in.
                string body = content == null ? string.Empty : Task.Run(() => content.ReadAsStringAsync()).Result;
                if (string.IsNullOrWhiteSpace(body))
                {
                    if (checkEmpty)
                        errorMessage = "The request has no data.";
                    return false;
                }
                requestParam = JsonConvert.DeserializeObject<T>(body);
                // The JSON "null" deserializes to null and answers false with no errorMessage.
                return requestParam != null;
            }
            catch (Exception e)
            {
                // Result wraps a failed read in an AggregateException, so the inner message is the
                // useful one. A JSON error arrives unwrapped and has no inner exception.
                errorMessage = (e.InnerException ?? e).Message;
                return false;
            }
        }

        public static string Message(this Exception e)
        {
            // The stack trace is added only when TApp.IsDebug is set.
            return e.Message + (e.InnerException == null ? string.Empty : "\n" + e.InnerException.Message) + (TApp.IsDebug ? "\n" + e.StackTrace : string.Empty);
        }

        /// <summary>The exception's message as a 500 answer.</summary>
        public static IHttpActionResult Result(this Exception e) => Text(HttpStatusCode.InternalServerError, Jil.JSON.Serialize(e.Message()), "application/json");

        /// <summary>The date as yyyyMMdd, the server's date index.</summary>
        public static int ToLocalIndex(this DateTime date) => date.ToInt();

        public static string GetValueOrDefault(this string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;

        public static TableGet TGet(this byte[] sql, bool postDate = false, string tableName = null) => new TableGet(sql, tableName);
    }
}
