using Microsoft.AspNet.SignalR.Hubs;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace TW
{
    public partial class TY 
    {
        /// <summary>
        /// Reaches every connected client including the caller; the client method name resolves at
        /// runtime.
        /// </summary>
        public void Test(string TestString)
        {
            // Call the addNewMessageToMePage method to update clients.
            Clients.All.addNewMessageToMePage(TestString);
        }
    }
}
