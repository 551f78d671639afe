/*
 * Tests loading, saving and cloning VideoConfig, and EvcVideoRunner.Quote. Each JSON input is
 * written to a fresh, uniquely named file in the TestMedia folder.
 */
using System.IO;
using EasyVideoCompressor.Licensing;
using EasyVideoCompressor.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EasyVideoCompressor.Tests
{
    public class VideoConfigTests
    {
        private static string Write(string Json)
        {
            TestMedia.LinkTools();
            string Path = System.IO.Path.Combine(TestMedia.Dir, System.Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(Path, Json);
            return Path;
        }

        [Fact]
        public void LoadTakesPlainJsonAndKeepsUnknownFields()
        {
            // The leading byte-order mark must be accepted. Fields the model lacks must survive a
            // Clone and ToJson round trip. An absent version comes back as 1 and an absent
            // maxHeight as 1080.
            string Path = Write("\uFEFF{ \"format\": \"evc-video\", \"future\": [1, 2], "
                + "\"video\": { \"maxWidth\": 640, \"hdr\": \"pq\" }, \"cover\": { \"at\": 12.5 } }");

            VideoConfig Config = VideoConfig.Load(Path);
            Assert.Equal((1, 640, 1080), (Config.Version, Config.Video.MaxWidth, Config.Video.MaxHeight));
            // The number 12.5 is held as the string "12.5" but written back as a JSON number.
            Assert.Equal("12.5", Config.Cover.At);

            JObject Saved = JObject.Parse(Config.Clone().ToJson());
            Assert.Equal(new JArray(1, 2), Saved["future"]);
            Assert.Equal("pq", (string)Saved["video"]["hdr"]);
            Assert.Equal(12.5, (double)Saved["cover"]["at"]);
        }

        [Fact]
        public void LoadRefusesAnotherFormatAndANewerVersion()
        {
            var Other = Assert.Throws<InvalidDataException>(() => VideoConfig.Load(Write("{ \"format\": \"other\" }")));
            Assert.Equal(Translator.Get("ErrNotConfig"), Other.Message);
            var Newer = Assert.Throws<InvalidDataException>(() => VideoConfig.Load(Write("{ \"format\": \"evc-video\", \"version\": 2 }")));
            Assert.Equal(Translator.Get("ErrConfigTooNew"), Newer.Message);
            // Truncated JSON only needs to throw some JsonException type, hence ThrowsAny.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => VideoConfig.Load(Write("{ \"format\": ")));
        }

        [Fact]
        public void CoverAtIsANumberOrAuto()
        {
            var Config = new VideoConfig();
            // A number is kept as its text, while a non-numeric value such as "10%" becomes
            // "auto", both on load and on save; a numeric string is saved as a float token.
            foreach (var (Json, At) in new[] { ("10", "10"), ("\"10%\"", "auto") })
            {
                Config.Cover = VideoConfig.Load(Write("{ \"format\": \"evc-video\", \"cover\": { \"at\": " + Json + " } }")).Cover;
                Assert.Equal(At, Config.Cover.At);
            }
            Config.Cover.At = "10%";
            Assert.Equal("auto", (string)JObject.Parse(Config.ToJson())["cover"]["at"]);
            Config.Cover.At = "3";
            Assert.Equal(JTokenType.Float, JObject.Parse(Config.ToJson())["cover"]["at"].Type);
        }

        [Fact]
        public void ProtectedSaveNeedsTheLicence()
        {
            string Path = System.IO.Path.Combine(TestMedia.Dir, "protected.evc");
            Assert.Throws<LicenseRequiredException>(() => new VideoConfig().Save(Path));
            // The refused save must not leave a file behind.
            Assert.False(File.Exists(Path));
        }

        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("a\"b", "\"a\\\"b\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        [InlineData("C:\\x y\\", "\"C:\\x y\\\\\"")]
        public void QuoteFollowsTheArgvRules(string Arg, string Quoted)
        {
            // Plain text is unchanged and an empty string becomes "". A run of backslashes before
            // a quote is doubled, and one more escapes the quote, so a\"b becomes "a\\\"b". A
            // trailing backslash is doubled before the closing quote, so C:\x y\ becomes "C:\x
            // y\\", while inner backslashes stay single.
            Assert.Equal(Quoted, EvcVideoRunner.Quote(Arg));
        }
    }
}
