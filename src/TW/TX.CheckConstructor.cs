/*
 * Adds a static CheckConstructor method to the static class PB nested in TX; it takes a name and
 * its body is empty.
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
        public static partial class PB
        {
            public static void CheckConstructor(String name)
            {
                //當Nullable型別用建構式初始化時執行
            }
        }
    }
}
