using System;
using System.Collections.Specialized;
using System.IO;
using MySql.Data.MySqlClient;
using TLibs;

namespace A
{
    // The type handles that ML, XL and ZL resolve against.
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
    internal static class ImageUpload
    {
        public static ImageRec Register(TConnection connection, string localFileName, NameValueCollection header)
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
