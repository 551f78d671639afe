/*
 * Defines job settings that Json.NET serializes: concatenation, image and text watermarks, cover
 * frame and output naming, plus a per-file processing state. Each section's Extra dictionary
 * collects JSON properties that no member matches on read and writes them back on save, so
 * unmodelled fields survive a round trip. Property initializers give the defaults used when a key
 * is absent. CoverAtConverter limits the cover time to a number or "auto".
 */
using System;
using System.Collections.Generic;

namespace EasyVideoCompressor.Models
{
    public enum FileState { Waiting, Processing, Done, Failed, Skipped }

    public class ConcatSection
    {
        /// <summary>
        /// JsonExtensionData routes unknown properties here on read and writes them back out on
        /// save.
        /// </summary>
        [Newtonsoft.Json.JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> Extra { get; set; }
        public bool Enabled { get; set; }
        public List<ConcatClip> Clips { get; set; } = new List<ConcatClip>();
        /// <summary>
        /// Defaults to "args" when the key is absent from the JSON.
        /// </summary>
        public string Order { get; set; } = "args";
        public string Mode { get; set; } = "auto";
    }

    public class ConcatClip
    {
        public string Path { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
    }

    public class WatermarkSection
    {
        [Newtonsoft.Json.JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> Extra { get; set; }
        public double Margin { get; set; } = 0.03;
        public ImageWatermark Image { get; set; } = new ImageWatermark();
        public TextWatermark Text { get; set; } = new TextWatermark();
    }

    public class ImageWatermark
    {
        [Newtonsoft.Json.JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> Extra { get; set; }
        public bool Enabled { get; set; }
        public string File { get; set; }
        public string Data { get; set; }
        public double Scale { get; set; } = 0.15;
        public double Opacity { get; set; } = 0.6;
        public string Position { get; set; } = "bottomRight";
    }

    public class TextWatermark
    {
        [Newtonsoft.Json.JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> Extra { get; set; }
        public bool Enabled { get; set; }
        public string Text { get; set; } = "";
        public string FontFamily { get; set; } = "Noto Sans CJK SC";
        /// <summary>
        /// Names listed here back up FontFamily; FontFile is a separate setting.
        /// </summary>
        public List<string> FontFallbacks { get; set; } = new List<string> { "Source Han Sans SC", "WenQuanYi Micro Hei", "Microsoft YaHei" };
        public string FontFile { get; set; }
        public double Scale { get; set; } = 0.04;
        public string Color { get; set; } = "#FFFFFF";
        public double Opacity { get; set; } = 0.6;
        public bool Outline { get; set; } = true;
        public string Position { get; set; } = "bottomRight";
    }

    public class CoverSection
    {
        [Newtonsoft.Json.JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> Extra { get; set; }
        public bool Enabled { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(CoverAtConverter))]
        public string At { get; set; } = "auto";
        public int Width { get; set; } = 1280;
        public string Format { get; set; } = "jpg";
        public bool Watermark { get; set; } = false;
    }

    // 数字 at 读为数字串，其余一律 "auto"
    public class CoverAtConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type t) { return t == typeof(string); }
        /// <summary>
        /// A string that parses as an invariant-culture number is written as a JSON number, e.g.
        /// "12.5" becomes 12.5; anything else, "auto" included, is written as "auto".
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter w, object v, Newtonsoft.Json.JsonSerializer s)
        {
            var str = (string)v;
            double d;
            if (double.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) w.WriteValue(d);
            else w.WriteValue("auto"); // "10%" 等非法串回落 auto，杜绝非法 JSON
        }
        /// <summary>
        /// JSON integers and floats become invariant-culture strings, e.g. 3 becomes "3"; strings,
        /// including numeric ones such as "12", and null all become "auto".
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader r, Type t, object e, Newtonsoft.Json.JsonSerializer s)
        {
            var token = Newtonsoft.Json.Linq.JToken.Load(r);
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Float
                || token.Type == Newtonsoft.Json.Linq.JTokenType.Integer) return ((double)token).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "auto";
        }
    }

    public class OutputSection
    {
        [Newtonsoft.Json.JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> Extra { get; set; }
        public string Name { get; set; } = "{name}";
        public bool KeepStructure { get; set; } = true;
        /// <summary>
        /// Defaults to "rename" when the key is absent.
        /// </summary>
        public string OnExists { get; set; } = "rename";
        public bool StripMetadata { get; set; } = true;
    }
}
