// Stand-in for the Jil JSON serializer, which the package registry does not serve: only the members
// that the code calls, handing on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace Jil
{
    public class Options
    {
        /// <summary>Jil's default: dates as "\/Date(ms)\/".</summary>
        public static readonly Options Default = new Options(DateFormatHandling.MicrosoftDateFormat);
        public static readonly Options ISO8601IncludeInherited = new Options(DateFormatHandling.IsoDateFormat);

        internal readonly JsonSerializerSettings Settings;

        private Options(DateFormatHandling dates)
        {
            Settings = new JsonSerializerSettings { DateFormatHandling = dates };
        }
    }

    public static class JSON
    {
        public static Options Options => Options.Default;

        public static string Serialize<T>(T value) => Serialize(value, Options.Default);

        public static string Serialize<T>(T value, Options options) => JsonConvert.SerializeObject(value, typeof(T), options.Settings);
    }
}
