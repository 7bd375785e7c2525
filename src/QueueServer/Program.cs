/*
 * Holds server-wide settings and lookup tables, filled by the static constructor and by
 * application start-up. It also sends requests to the EMS server. The per-card-type tables are
 * arrays whose sizes and slot indexes come from IL.B and whose strings come from FL.B. Delegate
 * arrays plug SQL builders and upload handlers into slots. ResetSerial and SendSms serialise a
 * record to JSON and post it synchronously to EmsServerUrl.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using A;
using TLibs;
using TWebApi;

namespace QueueServer {
    public class Program {

        /// <summary>
        /// Empty until WebApiApplication reads the connection settings at start-up.
        /// </summary>
        public static string SiasDb = string.Empty;
        public static string PosDb = string.Empty;

        /// <summary>
        /// Start-up replaces this value with the decoded POS_SIGN setting.
        /// </summary>
        public static Byte Fingerprint = (byte)IL.B(172);
        public static string EmsServerUrl = string.Empty;
        /// <summary>
        /// CardIdTables, CardSubTables, CardImageTables and CardTypes are parallel tables; the
        /// static constructor fills their slots, and slot 0 of each holds an empty string.
        /// </summary>
        public static readonly string[] CardIdTables = new string[IL.B(176)];
        public static readonly string[] CardSubTables = new string[IL.B(224)];
        public static readonly string[] CardImageTables = new string[IL.B(272)];
        public static string[] CardTypes = new string[IL.B(320)];

        /// <summary>
        /// Slots in these arrays are filled by the static constructor as delegates, so callers pick
        /// behaviour by index instead of by a switch.
        /// </summary>
        public static readonly Func<string>[] UserSql = new Func<string>[IL.B(368)];
        public static readonly Action<TConnection, UInt32>[] BeforeDelete = new Action<TConnection, UInt32>[IL.B(384)];
        public static readonly Action<TConnection, RequestParam[], Int16, SqlTranType, uint>[] ExecAfter = new Action<TConnection, RequestParam[], Int16, SqlTranType, uint>[IL.B(388)];
        public static Func<TConnection, String, NameValueCollection, String>[] ExecAfterUpload = new Func<TConnection, String, NameValueCollection, String>[IL.B(392)];

        private static HttpClientHandler emsClientHandler = new HttpClientHandler();
        public static readonly TLock TraLock = new TLock();

        /// <summary>
        /// Runs before any static member is used, so the tables are complete before the first
        /// request reads them.
        /// </summary>
        static Program() {
            CardIdTables[IL.B(180)] = string.Empty;
            CardIdTables[IL.B(184)] = FL.B(975);
            CardIdTables[IL.B(188)] = FL.B(975);
            CardIdTables[IL.B(192)] = FL.B(975);
            CardIdTables[IL.B(196)] = FL.B(975);
            CardIdTables[IL.B(200)] = FL.B(975);
            CardIdTables[IL.B(204)] = FL.B(975);
            CardIdTables[IL.B(208)] = FL.B(975);
            CardIdTables[IL.B(212)] = FL.B(975);
            CardIdTables[IL.B(216)] = FL.B(975);
            CardIdTables[IL.B(220)] = FL.B(982);

            CardSubTables[IL.B(228)] = string.Empty;
            CardSubTables[IL.B(232)] = FL.B(997);
            CardSubTables[IL.B(236)] = FL.B(1012);
            CardSubTables[IL.B(240)] = FL.B(1012);
            CardSubTables[IL.B(244)] = FL.B(1012);
            CardSubTables[IL.B(248)] = FL.B(1012);
            CardSubTables[IL.B(252)] = FL.B(1023);
            CardSubTables[IL.B(256)] = FL.B(1023);
            CardSubTables[IL.B(260)] = FL.B(1023);
            CardSubTables[IL.B(264)] = FL.B(1023);
            CardSubTables[IL.B(268)] = FL.B(982);

            CardImageTables[IL.B(276)] = string.Empty;
            CardImageTables[IL.B(280)] = FL.B(1030);
            CardImageTables[IL.B(284)] = FL.B(1047);
            CardImageTables[IL.B(288)] = FL.B(1047);
            CardImageTables[IL.B(292)] = FL.B(1047);
            CardImageTables[IL.B(296)] = FL.B(1047);
            CardImageTables[IL.B(300)] = FL.B(1068);
            CardImageTables[IL.B(304)] = FL.B(1068);
            CardImageTables[IL.B(308)] = FL.B(1068);
            CardImageTables[IL.B(312)] = FL.B(1068);
            CardImageTables[IL.B(316)] = FL.B(1085);

            CardTypes[IL.B(324)] = string.Empty;
            CardTypes[IL.B(328)] = FL.B(1110);
            CardTypes[IL.B(332)] = FL.B(1125);
            CardTypes[IL.B(336)] = FL.B(1160);
            CardTypes[IL.B(340)] = FL.B(1177);
            CardTypes[IL.B(344)] = FL.B(1190);
            CardTypes[IL.B(348)] = FL.B(1207);
            CardTypes[IL.B(352)] = FL.B(1228);
            CardTypes[IL.B(356)] = FL.B(1245);
            CardTypes[IL.B(360)] = FL.B(1262);
            CardTypes[IL.B(364)] = FL.B(1283);

            // These three slots map to an empty query, a fixed literal and a string from FL.B.
            UserSql[IL.B(372)] = EmptySql;
            UserSql[IL.B(376)] = DataLineSql;
            UserSql[IL.B(380)] = RegistSql;

            // Both upload handlers share the signature (connection, function name, headers) and
            // return a string result.
            ExecAfterUpload[IL.B(396)] = UploadImageId;
            ExecAfterUpload[IL.B(400)] = UploadFileName;
        }

        public static void LoadSetup(TConnection conn) {
        }

        /// <summary>
        /// The post blocks until it completes and its response is not read; the HTTP client is
        /// always handed to TLevel.Dither in finally, even when the post throws.
        /// </summary>
        public static void ResetSerial(UInt32 serialNo, UInt32 id, Byte cardType) {
            HttpClient httpClient = null;
            try {
                httpClient = TLevel.Configure(emsClientHandler);
                // The struct local is usable without new because all three fields are assigned
                // before it is serialised.
                SerialRec rec;
                rec.SerialNo = serialNo;
                rec.Id = id;
                rec.CardType = cardType;
                String postValue = Jil.JSON.Serialize<SerialRec>(rec);
                StringContent postContent = new StringContent(postValue, TLevel.UTF8_NBOM, TLevel.MediaType);
                AsyncHelper.RunSync(() => httpClient.PostAsync(EmsServerUrl + "/api/admin/resetserial", postContent));

            } finally {
                if (httpClient != null)
                    TLevel.Dither(httpClient);
            }
        }
        /// <summary>
        /// Sends the phone number and message as a two-value TT pair; unlike ResetSerial, trailing
        /// slashes are trimmed from EmsServerUrl before the path is added.
        /// </summary>
        public static void SendSms(String cpNo, String message) {
            HttpClient httpClient = null;
            try {
                httpClient = TLevel.Configure(emsClientHandler);
                String postValue = Jil.JSON.Serialize<TT<string, string>>(new TT<string, string>(cpNo, message));
                StringContent postContent = new StringContent(postValue, TLevel.UTF8_NBOM, TLevel.MediaType);
                AsyncHelper.RunSync(() => httpClient.PostAsync(EmsServerUrl.TrimEnd('/') + "/api/admin/adminsms", postContent));
            } finally {
                if (httpClient != null)
                    TLevel.Dither(httpClient);
            }
        }
        private static String EmptySql() {
            return String.Empty;
        }
        private static String DataLineSql() {
            return "_xDataLine|Fs_=.||rn||.";
        }
        private static String RegistSql() {
            return FL.B(872);
        }
        /// <summary>
        /// Registers the upload through ImageUpload.Register and returns the new ImageId as text.
        /// </summary>
        private static String UploadImageId(TConnection connection, String functionName, NameValueCollection header) {
            return ImageUpload.Register(connection, functionName, header).ImageId.ToString();
        }
        /// <summary>
        /// The numeric file name taken from functionName is the result; a name whose TUtil.StrToInt
        /// value is 0 is rejected, and the FileName header is used only in the exception text.
        /// </summary>
        private static String UploadFileName(TConnection connection, String functionName, NameValueCollection header) {
            String headerFileName = THttp.TryGetHeaderValue(header, "FileName");

            String nameOnly = TFile.NameOnly(functionName);
            if(TUtil.StrToInt(nameOnly)==0)
                throw TException.ThrowX(" > " + headerFileName);
            return nameOnly;
        }

    }
}
