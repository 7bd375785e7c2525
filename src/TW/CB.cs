/*
 * The assembly attribute registers boot to run before the ASP.NET application starts, and boot
 * only calls RL.B.
 */
using System.Web;
using System.Web.Http;
using TW;
using A;

//修正boot時可載入app外dll
[assembly: PreApplicationStartMethod(typeof(TW.CB), "boot")]

namespace TW
{
    public class CB
    {
        public static void boot() 
            {
            //整理完的AssemblyLoader
            RL.B();
        }
    }
}
