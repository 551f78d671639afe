/*
 * Defines the evc-video config model and how it is stored. VideoConfig holds a format tag, a
 * version, a name and one object per section. ToJson writes it camelCased and indented, and Save
 * passes that JSON through LicenseService.EncryptConfig. Load accepts either that form or plain
 * JSON, checks the tag and version, and then deserializes with the same settings. Clone
 * round-trips through JSON, so the copy shares no objects with the source.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using EasyVideoCompressor.Licensing;

namespace EasyVideoCompressor.Models
{
    // ============================================================
    // evc-video config v1. The sections carry an Extra catch-all so
    // unknown fields survive Load → Save; files claiming a version
    // above 1 are refused.
    // ============================================================

    public class VideoConfig
    {
        public const int CurrentVersion = 1;

        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        /// <summary>
        /// Load refuses any file whose "format" is not exactly "evc-video".
        /// </summary>
        public string Format { get; set; } = "evc-video"; // JSON property "format"
        public int Version { get; set; } = CurrentVersion;
        public string Name { get; set; } = "";

        public VideoSection Video { get; set; } = new VideoSection();
        public AudioSection Audio { get; set; } = new AudioSection();
        public AspectSection Aspect { get; set; } = new AspectSection();
        public TrimSection Trim { get; set; } = new TrimSection();

        public ConcatSection Concat { get; set; } = new ConcatSection();

        public WatermarkSection Watermark { get; set; } = new WatermarkSection();

        public CoverSection Cover { get; set; } = new CoverSection();

        public OutputSection Output { get; set; } = new OutputSection();

        /// <summary>
        /// Serializes camelCase, indented; unknown members are ignored.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public string ToJson()
        {
            // The camelCase resolver writes Video.MaxWidth as "video": {"maxWidth": 1920}. Nulls
            // are kept, as in "maxBytes": null.
            return JsonConvert.SerializeObject(this, Settings);
        }

        /// <summary>Protected save: the same JSON, encrypted.</summary>
        public void Save(string path)
        {
            // UTF-8 without a byte-order mark.
            byte[] json = new UTF8Encoding(false).GetBytes(ToJson());
            File.WriteAllBytes(path, LicenseService.EncryptConfig(json));
        }

        public static VideoConfig Load(string path)
        {
            // Files that LicenseService.IsEncryptedConfig recognizes are decrypted first;
            // unencrypted JSON loads as it is.
            byte[] raw = File.ReadAllBytes(path);
            if (LicenseService.IsEncryptedConfig(raw))
            {
                raw = LicenseService.DecryptConfig(raw);
            }
            // A leading BOM character would stop the JSON from parsing, so it is stripped.
            string text = Encoding.UTF8.GetString(raw).TrimStart('\uFEFF');
            JObject Root = JObject.Parse(text);
            // The tag is checked on the raw JObject, so other JSON fails with a translated message
            // instead of loading as defaults.
            if ((string)Root["format"] != "evc-video")
            {
                throw new InvalidDataException(Translator.Get("ErrNotConfig"));
            }
            // A missing version counts as 1. Version 2 is refused, while 0 or 1 load.
            if (((int?)Root["version"] ?? 1) > CurrentVersion)
            {
                throw new InvalidDataException(Translator.Get("ErrConfigTooNew"));
            }
            // Properties missing from the file keep the defaults set by the initializers.
            return JsonConvert.DeserializeObject<VideoConfig>(text, Settings) ?? new VideoConfig();
        }

        public VideoConfig Clone()
        {
            // Going through JSON also copies the Extra members of every section.
            return JsonConvert.DeserializeObject<VideoConfig>(ToJson(), Settings);
        }
    }

    public class VideoSection
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        public string Quality { get; set; } = "medium"; // "high" | "medium" | "low"
        public string SizeMode { get; set; } = "quality"; // "quality" | "size"
        public long? MaxBytes { get; set; }
        public int MaxWidth { get; set; } = 1920;
        public int MaxHeight { get; set; } = 1080;
        public int MaxFps { get; set; } = 30;
        public bool Av1Copy { get; set; }
        public string Encoder { get; set; } = "auto";
    }

    public class AudioSection
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        public int BitrateKbps { get; set; } = 128;
        public bool NormalizeLoudness { get; set; }
        public bool Remove { get; set; }
    }

    public class AspectSection
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        public bool Enabled { get; set; }
        public string Ratio { get; set; } = "16:9";
        /// <summary>
        /// Nullable, so an unset size is written as null rather than 0.
        /// </summary>
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string Mode { get; set; } = "crop";
        public double AnchorX { get; set; } = 0.5;
        public double AnchorY { get; set; } = 0.5;
        public string PadColor { get; set; } = "black";
        /// <summary>
        /// Null by default, and serialized as "region": null.
        /// </summary>
        public RegionRect Region { get; set; }
    }

    public class RegionRect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
    }

    /// <summary>One time range.</summary>
    public class TimeRange
    {
        public double Start { get; set; }
        public double End { get; set; }
    }

    public class TrimSection
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        public double HeadSeconds { get; set; }
        public double TailSeconds { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add ranges without a null check.
        /// </summary>
        public List<TimeRange> Ranges { get; set; } = new List<TimeRange>();

        public string Mode { get; set; } = "precise";
    }
}
