/*
 * Runs once at web application start to set the app root, title and versions, call JP.B, then read
 * the database, EMS and signature settings into Program and register the Web API routes.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Http;
using A;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace QueueServer {
    public class WebApiApplication : System.Web.HttpApplication {
        protected void Application_Start() {
            
            TApp.SetAppRoot(FL.B(80));
            TApp.Title = "매장접수POS";
            TApp.Version = "3.3.7.20";
            TApp.UpgradeVersion = "8.3.6.15";
            JP.B(FL.B(166), FL.B(215), FL.B(264), FL.B(279));

            // The second argument is the default used when the setting is missing.
            Program.SiasDb = TApp.AppSettingValue("POS_DB_CONN", FL.B(321));
            Program.PosDb = TApp.AppSettingValue("POS_DB_CONN2", string.Empty);
            string serverUrl = TApp.AppSettingValue("EMS_URL", KP.B() + FL.B(366));
            // Trailing slashes are removed before the suffix is added, so a configured URL gives
            // the same result whether or not it ends in a slash.
            Program.EmsServerUrl = serverUrl.TrimEnd('/') + FL.B(373);
            Program.Fingerprint = TBase64.BintoByte(TApp.AppSettingValue("POS_SIGN", ""));

            // Routes are registered last, after Program's settings are in place.
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
