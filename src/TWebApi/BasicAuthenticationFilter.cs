/*
 * Checks each request for Basic credentials against the users table before the action runs. When
 * IsUser fails, the filter sets a 401 response, which keeps the action from running. It also adds
 * a WWW-Authenticate challenge so a client can resend with credentials.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MySql.Data.MySqlClient;
using TLibs;

namespace TWebApi
{
    /// <summary>
    /// Lets a request through only with Basic credentials of a user of the users table
    /// (Code and the md5 of the password); any other request is answered 401.
    /// </summary>
    public class BasicAuthenticationFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (!IsUser(actionContext.Request))
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "Basic credentials of a user are needed.");
                actionContext.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"QueueServer\"");
            }
        }

        private static bool IsUser(HttpRequestMessage request)
        {
            var auth = request.Headers.Authorization;
            if (auth == null || !string.Equals(auth.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(auth.Parameter))
                return false;
            try
            {
                // Splitting at the first colon only keeps colons in the password: "bob:a:b" gives
                // code "bob" and password "a:b". Decoded text with no colon gives one part and
                // fails the Length check.
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)).Split(new[] { ':' }, 2);
                // Any row found counts as a match. MySQL's md5 hashes the supplied password inside
                // the query.
                return pair.Length == 2 && new TConnection().ExecScalar("SELECT Id FROM users WHERE Code=@code AND Password=md5(@password)",
                    TConnection.Par("@code", MySqlDbType.VarChar, pair[0]), TConnection.Par("@password", MySqlDbType.VarChar, pair[1])) != null;
            }
            catch (Exception)
            {
                // Bad base64, bad UTF-8 and database errors all end here, so they get the same 401
                // as wrong credentials.
                return false;
            }
        }
    }
}
