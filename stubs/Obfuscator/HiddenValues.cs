// Stand-in for the obfuscator's runtime: its hidden strings (FL), hidden integers (IL), KP, JP, RL and
// the gzip_arr decoder. The obfuscator's data is not in the repository and nothing here decodes anything:
// FL.B and KP.B give an empty string for every token, JP.B does nothing, RL.B starts nothing, gzip_arr
// gives nothing, and IL.B gives Program's lookup tables what their own lines lay out.
using System.Collections.Generic;
using System.IO;

namespace A
{
    internal static class FL { public static string B(int token) => string.Empty; }

    internal static class KP { public static string B() => string.Empty; }

    internal static class JP { public static void B(string a, string b, string c, string d) { } }

    internal static class RL { public static void B() { } }

    /// <summary>
    /// Program's lines in their order: Fingerprint 0; each card table's size, 11, then its slots 0 to 10;
    /// UserSql's size, 3, then 0, 1, 2; BeforeDelete and ExecAfter, which no line fills, 0;
    /// ExecAfterUpload's size, 2, then 0, 1.
    /// </summary>
    internal static class IL
    {
        private static readonly Dictionary<int, int> values = new Dictionary<int, int>
        {
            { 172, 0 },
            { 176, 11 }, { 180, 0 }, { 184, 1 }, { 188, 2 }, { 192, 3 }, { 196, 4 }, { 200, 5 }, { 204, 6 }, { 208, 7 }, { 212, 8 }, { 216, 9 }, { 220, 10 },
            { 224, 11 }, { 228, 0 }, { 232, 1 }, { 236, 2 }, { 240, 3 }, { 244, 4 }, { 248, 5 }, { 252, 6 }, { 256, 7 }, { 260, 8 }, { 264, 9 }, { 268, 10 },
            { 272, 11 }, { 276, 0 }, { 280, 1 }, { 284, 2 }, { 288, 3 }, { 292, 4 }, { 296, 5 }, { 300, 6 }, { 304, 7 }, { 308, 8 }, { 312, 9 }, { 316, 10 },
            { 320, 11 }, { 324, 0 }, { 328, 1 }, { 332, 2 }, { 336, 3 }, { 340, 4 }, { 344, 5 }, { 348, 6 }, { 352, 7 }, { 356, 8 }, { 360, 9 }, { 364, 10 },
            { 368, 3 }, { 372, 0 }, { 376, 1 }, { 380, 2 },
            { 384, 0 }, { 388, 0 },
            { 392, 2 }, { 396, 0 }, { 400, 1 },
        };

        public static int B(int token) => values[token];
    }
}

namespace QueueServer
{
    internal static class GzipArr
    {
        public static byte[] gzip_arr(this Stream stream, int key) => new byte[0];
    }
}
