using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Results;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace QueueServer.Controllers
{
    // Helpers of the table actions.
    public partial class TableController
    {

        /// <summary>206: the request was read but the answer is a reason, not the data.</summary>
        protected IHttpActionResult PartialContent<T>(T content) => Content((HttpStatusCode)206, content);

        protected IHttpActionResult NotModified() => StatusCode(HttpStatusCode.NotModified);
        protected IHttpActionResult IEntity(string message = "") => Content((HttpStatusCode)422, message);

        static MySqlParameter[] ToParameters(RequestParam[] pars, int start)
        {
            MySqlParameter[] result = new MySqlParameter[pars == null ? 0 : Math.Max(0, pars.Length - start)];
            for (int i = 0; i < result.Length; i++)
                result[i] = TConnection.Par(pars[start + i]);
            return result;
        }

        static void ok_QueryProgress(int progressId, uint index, uint maxIndex) => TWebUtil.SetProgress(progressId, index, maxIndex);
        static void ok_QueryProgress(int progressId) => TWebUtil.EndProgress(progressId);
        static void notify_QueryProgress(int progressId, uint index) => TWebUtil.SetProgress(progressId, index, 0);

        /// <summary>The first word of a name.</summary>
        static string getFirstTableName(string name) => (name ?? string.Empty).Trim().Split(' ')[0];

        /// <summary>
        /// The next EAN-13 code of the table's CodeBar: twelve digits one past the largest in use, then the
        /// check digit.
        /// </summary>
        static string CreateCodeEan13(TConnection db, string tableName, string firstName, string suffix)
        {
            object max = db.ExecScalar("SELECT MAX(LEFT(CodeBar,12)) FROM " + tableName + " WHERE CodeBar REGEXP '^[0-9]{13}$'");
            string body = ((max == null ? 0 : long.Parse(max.ToString())) + 1).ToString().PadLeft(12, '0');
            int sum = 0;
            for (int i = 0; i < 12; i++)
                sum += (body[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return body + (10 - sum % 10) % 10;
        }
    }
}
