/*
 * For non-negative input, returns the smallest square of a whole number that is at or above the
 * input.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace TW
{
    public partial class TX
    {
        public static partial class PB
        {
            public static Double CheckSquare(Double TargetInput)
            {
                // For example, 10 gives a root of about 3.16, which rounds up to 4, so the result
                // is 16.
                Double TargetS = Math.Ceiling(Math.Sqrt(TargetInput));
                return TargetS * TargetS;
            }
        }
    }
}
