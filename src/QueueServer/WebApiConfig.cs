/*
 * Sets up Web API routing: attribute routes first, then api/{controller}/{action}, then the hub's
 * AfterInitialize.
 */
using System.Web.Http;

namespace QueueServer
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            WebQueueServerHub.AfterInitialize();
        }
    }
}
