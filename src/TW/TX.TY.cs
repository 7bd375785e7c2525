/*
 * Gives TY, nested in TX and derived from TD, a public Version field set to 1.0.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web;
using Jil;
namespace TW
{
    public partial class TX
    {
        public partial class TY:TD
        {
            public string Version = "1.0";
        }
    }
}
