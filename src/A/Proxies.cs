using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using MySql.Data.MySqlClient;
using QueueServer;
using TLibs;
using TWebApi;

namespace A
{
    // The obfuscator's proxies, each written as the one call it stands for.
    internal static class PO { public static string[] B(int n) => new string[n]; }
    internal static class GO { public static Func<string>[] B(int n) => new Func<string>[n]; }
    internal static class FO { public static Action<TConnection, UInt32>[] B(int n) => new Action<TConnection, UInt32>[n]; }
    internal static class IO { public static Action<TConnection, RequestParam[], Int16, SqlTranType, uint>[] B(int n) => new Action<TConnection, RequestParam[], Int16, SqlTranType, uint>[n]; }
    internal static class HO { public static Func<TConnection, String, NameValueCollection, String>[] B(int n) => new Func<TConnection, String, NameValueCollection, String>[n]; }
    internal static class EP { public static HttpClientHandler B() => new HttpClientHandler(); }
    internal static class QJ { public static RuntimeTypeHandle B() => typeof(QJ).TypeHandle; }
    internal static class CJ { public static RuntimeTypeHandle B() => typeof(object).TypeHandle; }

    public class ImageRec
    {
        public uint ImageId;
        public string Path;
    }

    /// <summary>
    /// Registers an uploaded image: a row in the ImageTable that the form names gives its ImageId, and the
    /// file moves to the place that TConnection.PathToSingle builds for it (form fields SaveFolder,
    /// Database, ImageTable, FileName).
    /// </summary>
    internal static class GG
    {
        public static ImageRec B(TConnection connection, string localFileName, NameValueCollection header)
        {
            string table = header["ImageTable"];
            string fileName = THttp.TryGetHeaderValue(header, "FileName");
            connection.ExecNonQuery("INSERT INTO " + TConnection.Quote(table) + " (FileName) VALUES (@FileName)", out long lastId, out int _,
                TConnection.Par("@FileName", MySqlDbType.VarChar, fileName));
            ImageRec rec = new ImageRec { ImageId = (uint)lastId };
            rec.Path = connection.PathToSingle(header["SaveFolder"], header["Database"], table, rec.ImageId, fileName);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(rec.Path));
            File.Delete(rec.Path);
            File.Move(localFileName, rec.Path);
            return rec;
        }
    }
}

namespace QueueServer
{
    internal static class Do { public static TConnection RP() => new TConnection(); }
}
