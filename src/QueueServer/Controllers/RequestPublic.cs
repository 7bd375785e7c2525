using System.Web.Http;
using Jil;
using MySql.Data.MySqlClient;

using TLibs;
using TWebApi;

namespace QueueServer.Controllers {
	using static OpOver;
}
