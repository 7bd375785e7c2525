/*
 * Shared helpers for the server: application settings and root, plain list, dictionary and pair
 * types, and null-tolerant conversions that fall back to empty text or 0. Several wrappers hand
 * parameter building, reading and lookups on to TConnection, whose per-thread transaction they
 * therefore join. Str.Hash yields the same text as MySQL's md5(), which lets TableLogin compare a
 * stored hash with a typed password. Extension methods read rows, files, images and byte texts,
 * and other helpers run tasks synchronously, make HTTP clients and send SMS through Program.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using QueueServer;

namespace TLibs
{
    public static class TApp
    {
        public static string Title;
        public static string Version;
        public static string UpgradeVersion;
        public static string AppRoot = string.Empty;
        public static bool IsDebug;

        /// <summary>
        /// Null is stored as empty text.
        /// </summary>
        public static void SetAppRoot(string root) => AppRoot = root ?? string.Empty;

        /// <summary>
        /// A missing key gives the default; a key present with an empty value gives that empty
        /// value.
        /// </summary>
        public static string AppSettingValue(string key, string defaultValue) => ConfigurationManager.AppSettings[key] ?? defaultValue;

        /// <summary>The database that Program.SiasDb connects to.</summary>
        public static string Database => new MySqlConnectionStringBuilder(Program.SiasDb).Database;

        public static void WriteError(string message) => Console.Error.WriteLine(message);
    }

    public class TList<T> : List<T> { }

    public class TDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }

    /// <summary>A pair that serializes as Item1 and Item2.</summary>
    public class TT<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;
        public TT(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
    }

    public static class TFunc
    {
        /// <summary>
        /// Formats with the invariant culture, so 1.5 is always "1.5"; null gives empty text.
        /// </summary>
        public static string Str(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        public static string Trim(string value) => (value ?? string.Empty).Trim();
        public static int Len(string value) => value?.Length ?? 0;
        /// <summary>
        /// An index at or past the end gives '\0' rather than throwing.
        /// </summary>
        public static char CharAt(string value, int index) => index < Len(value) ? value[index] : '\0';
        /// <summary>The statement text of Sql, with double quotes turned into backquotes.</summary>
        public static string QuoteEscape(byte[] sql) => sql == null ? string.Empty : Encoding.UTF8.GetString(sql).Replace('"', '`');

        /// <summary>
        /// Array.Resize makes a new array, so the result must be used: [1,2,3] resized to 2 gives
        /// [1,2], and resized to 5 it gives the three items followed by two default values.
        /// </summary>
        public static T[] ArrayReSize<T>(T[] array, int size)
        {
            Array.Resize(ref array, size);
            return array;
        }
    }

    public static class TSqlMy
    {
        /// <summary>
        /// Runs through TConnection.Read, so the caller disposes the reader.
        /// </summary>
        public static MySqlDataReader SqlDataReader(TConnection connection, string sql, params MySqlParameter[] pars) => connection.Read(sql, pars);
        public static MySqlParameter MySqlPar(string name, object value) => new MySqlParameter(name, value);
        /// <summary>
        /// NULL becomes empty text; other values are formatted with the invariant culture.
        /// </summary>
        public static string GetString(MySqlDataReader reader, int i) => reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);

        /// <summary>The field of the row of table whose two key fields hold the two values.</summary>
        public static string SqlLookup(TConnection connection, string table, string field, string key1, object value1, string key2, object value2)
        {
            // The field and key names are quoted but table is used as written; null comes back
            // when no row matches.
            return connection.GetStr("SELECT " + TConnection.Quote(field) + " FROM " + table + " WHERE " + TConnection.Quote(key1) + "=@k1 AND " + TConnection.Quote(key2) + "=@k2 LIMIT 1",
                new MySqlParameter("@k1", value1), new MySqlParameter("@k2", value2));
        }
    }

    public static class TConvert
    {
        /// <summary>Separates the values of one row, or the rows of a scalar query, in a text answer.</summary>
        public const string S3N = "\t";
    }

    public static class TJson
    {
        /// <summary>
        /// Materialises the rows before serializing them; E ignores its rows and always serializes
        /// an empty list.
        /// </summary>
        public static string Str<T>(IEnumerable<T> rows) => Jil.JSON.Serialize(rows.ToList());
        public static string E<T>(IEnumerable<T> rows) => Jil.JSON.Serialize(new List<T>());
    }

    public static class TParam
    {
        public static MySqlParameter Create(string name, MySqlDbType type, object value) => TConnection.Par(name, type, value);
        /// <summary>
        /// The MySQL type is inferred from the value.
        /// </summary>
        public static MySqlParameter Create(string name, object value) => new MySqlParameter(name, value);

        public static void SetArray(TWebApi.RequestParam[] pars, int count, int unused, int unused2, out MySqlParameter[] par, out StringBuilder sb)
            => TConnection.BuildPars(pars, 0, count, 0, out par, out sb);

        /// <summary>Builds "`a`,`b`" and "@a,@b" for an insert from the first count parameters.</summary>
        public static void SetArray(TWebApi.RequestParam[] pars, int count, int unused, int unused2, out MySqlParameter[] par, out StringBuilder fields, out StringBuilder values)
        {
            // Example: parameters a and b with count 2 give fields "`a`,`b`" and values "@a,@b";
            // the update list that BuildPars also builds is discarded.
            TConnection.BuildPars(pars, 0, count, 0, out par, out StringBuilder _);
            fields = new StringBuilder(string.Join(",", pars.Take(count).Select(p => TConnection.Quote(p.Name))));
            values = new StringBuilder(string.Join(",", pars.Take(count).Select(p => "@" + p.Name)));
        }
    }

    public static class TBase64
    {
        /// <summary>The first byte that the base64 text holds; 0 for none.</summary>
        public static byte BintoByte(string text)
        {
            // Null or empty text gives no bytes and so 0; text that is not base64 throws
            // FormatException.
            byte[] data = string.IsNullOrEmpty(text) ? new byte[0] : Convert.FromBase64String(text);
            return data.Length == 0 ? (byte)0 : data[0];
        }
    }

    public static class THttp
    {
        /// <summary>
        /// A null collection or a missing name gives empty text.
        /// </summary>
        public static string TryGetHeaderValue(NameValueCollection header, string name) => header?[name] ?? string.Empty;
    }

    public static class TFile
    {
        /// <summary>
        /// Only the last extension is dropped: "dir/a.b.jpg" gives "a.b".
        /// </summary>
        public static string NameOnly(string path) => Path.GetFileNameWithoutExtension(path ?? string.Empty);
    }

    public static class TUtil
    {
        /// <summary>
        /// Text that is not a number, or is out of range, gives 0.
        /// </summary>
        public static int StrToInt(string text) => int.TryParse(text, out int value) ? value : 0;
    }

    public static class TException
    {
        /// <summary>
        /// Returns the exception without throwing it; the caller must throw.
        /// </summary>
        public static Exception ThrowX(string message) => new Exception(message);
    }

    public static class WConv
    {
        /// <summary>
        /// Text that fails to parse, e.g. "40000", which is past short's range, gives 0.
        /// </summary>
        public static short ToInt16(string text) => short.TryParse(text, out short value) ? value : (short)0;
    }

    /// <summary>The HTTP clients that talk to the EMS server.</summary>
    public static class TLevel
    {
        /// <summary>
        /// UTF-8 that writes no byte order mark.
        /// </summary>
        public static readonly Encoding UTF8_NBOM = new UTF8Encoding(false);
        public const string MediaType = "application/json";

        /// <summary>
        /// false leaves the handler undisposed when the client is disposed, so one handler can
        /// serve several clients.
        /// </summary>
        public static HttpClient Configure(HttpClientHandler handler) => new HttpClient(handler, false);

        /// <summary>
        /// Disposes the client; the handler lives on, as Configure set it up.
        /// </summary>
        public static void Dither(HttpClient client) => client.Dispose();
    }

    public static class AsyncHelper
    {
        /// <summary>
        /// Runs the task on the thread pool and blocks until it ends; GetAwaiter().GetResult()
        /// rethrows its exception unwrapped rather than as an AggregateException.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func) => Task.Run(func).GetAwaiter().GetResult();
    }

    public static class Str
    {
        /// <summary>
        /// Text that fails to parse, or is past the type's range (e.g. "300" for AsByte), gives 0.
        /// </summary>
        public static uint AsUInt(string text) => uint.TryParse(text, out uint value) ? value : 0u;
        public static byte AsByte(string text) => byte.TryParse(text, out byte value) ? value : (byte)0;

        /// <summary>MD5 in lower-case hex, as MySQL's md5() gives it.</summary>
        public static string Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>Card types with a meaning of their own in the hub.</summary>
    public enum Card : byte
    {
        InstanceClass = 10,
        ImageOnly = 11
    }

    /// <summary>Messages to people outside: a text to a phone number goes out as the EMS server's SMS.</summary>
    public static class IPC
    {
        /// <summary>
        /// Passes target and text unchanged to Program.SendSms.
        /// </summary>
        public static void Write(string target, string text) => Program.SendSms(target, text);
    }

    public static class Extensions
    {
        /// <summary>The date as yyyyMMdd.</summary>
        public static int ToInt(this DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;
        public static int ToIntDate(this DateTime date) => date.ToInt();

        /// <summary>
        /// Both advance the reader one row and say whether there was one; IsFirst does not check
        /// the reader's position.
        /// </summary>
        public static bool IsFirst(this MySqlDataReader reader) => reader.Read();
        public static bool Next(this MySqlDataReader reader) => reader.Read();
        /// <summary>
        /// True when the column's type is DateTime.
        /// </summary>
        public static bool IsDateTime(this MySqlDataReader reader, int i) => reader.GetFieldType(i) == typeof(DateTime);

        public static MySqlParameter ToMySqlParameter(this string name, MySqlDbType type, object value) => TConnection.Par(name, type, value);

        public static bool IsFile(this string path) => File.Exists(path);
        public static byte[] FileCopyAllBytes(this string path) => File.ReadAllBytes(path);
        public static string ToBase64String(this byte[] data) => Convert.ToBase64String(data);

        /// <summary>
        /// Decodes the bytes as an image; the stream and image are disposed once the size is read,
        /// and data that is not an image throws.
        /// </summary>
        public static Size GetImageSize(this byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            using (Image image = Image.FromStream(stream))
                return image.Size;
        }

        /// <summary>
        /// The bytes are decoded as UTF-8, and null gives empty text; the same holds for Replace
        /// below.
        /// </summary>
        public static string ToUpper(this byte[] sql) => sql == null ? string.Empty : Encoding.UTF8.GetString(sql).ToUpper();
        public static string Replace(this byte[] sql, char oldChar, char newChar) => sql == null ? string.Empty : Encoding.UTF8.GetString(sql).Replace(oldChar, newChar);
    }
}
