/*
 * Builds the built-in presets. Each one is a fresh VideoConfig whose defaults a small lambda
 * adjusts. BuiltIn creates new objects on every call, so editing a returned Config does not affect
 * later lists. A Preset shows its translated name through ToString.
 */
using System.Collections.Generic;

namespace EasyVideoCompressor.Models
{
    /// <summary>A named VideoConfig.</summary>
    public class Preset
    {
        public string NameKey { get; set; }
        public VideoConfig Config { get; set; }
        public string DisplayName => Translator.Get(NameKey);
        public override string ToString() => DisplayName;
    }

    /// <summary>Built-in presets — named VideoConfig snapshots.</summary>
    public static class Presets
    {
        public static List<Preset> BuiltIn()
        {
            return new List<Preset>
            {
                Make("PresetWebMedium", C => { }), // defaults: medium / 1920x1080@30
                Make("PresetWebHigh", C => { C.Video.Quality = "high"; }),
                Make("PresetWebLow", C =>
                {
                    C.Video.Quality = "low";
                    C.Video.MaxWidth = 1280;
                    C.Video.MaxHeight = 720;
                    C.Audio.BitrateKbps = 96;
                }),
                Make("PresetShort916", C =>
                {
                    C.Aspect.Enabled = true;
                    C.Aspect.Ratio = "9:16";
                    C.Aspect.Mode = "blur";
                    C.Video.MaxWidth = 1080;
                    C.Video.MaxHeight = 1920;
                }),
                Make("PresetLimit50", C =>
                {
                    C.Video.SizeMode = "size";
                    // 50 × 1024 × 1024 = 52,428,800 bytes. Only the size mode and byte cap change;
                    // quality and resolution keep their defaults.
                    C.Video.MaxBytes = 50L * 1024 * 1024;
                })
            };
        }

        private static Preset Make(string key, System.Action<VideoConfig> tweak)
        {
            VideoConfig C = new VideoConfig();
            tweak(C);
            return new Preset { NameKey = key, Config = C };
        }
    }
}
