using Microsoft.AspNet.SignalR;

namespace TW
{
    /// <summary>The base of TX.TY.</summary>
    public class TD
    {
    }

    /// <summary>TY is a hub: Test broadcasts to every client.</summary>
    public partial class TY : Hub
    {
    }
}

namespace NP.Security
{
}
