/*
 * Reads source-file facts with ffprobe, grabs preview frames with ffmpeg, and formats sizes and
 * times for display. ProbeAsync and GrabFrameAsync both go through RunAsync, which starts the
 * tool, drains both output pipes and returns the exit code with stdout. ProbeAsync takes duration
 * and size from the format section, then uses the first video stream that is not cover art and the
 * first audio stream. It rejects a file without such a video stream as corrupt.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace EasyVideoCompressor.Models
{
    /// <summary>Source facts loaded with ffprobe.</summary>
    public class MediaInfo
    {
        public double Duration { get; set; }
        public long Size { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Fps { get; set; }
        public string VideoCodec { get; set; }
        public string AudioCodec { get; set; }

        /// <summary>Stream rotation in degrees. Display dims swap at ±90.</summary>
        public int Rotation { get; set; }
        /// <summary>
        /// Rotation 90, -90 or 270 swaps the dimensions, while 0 and 180 do not; a 1920x1080 stream
        /// rotated -90 displays as 1080x1920.
        /// </summary>
        public int DisplayWidth { get { return Math.Abs(Rotation) % 180 == 90 ? Height : Width; } }
        public int DisplayHeight { get { return Math.Abs(Rotation) % 180 == 90 ? Width : Height; } }
    }

    public static class FFmpegTools
    {
        private static async Task<(int, string)> RunAsync(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                // Both pipes are read before waiting, so a child writing a lot to either one
                // cannot stall on a full buffer. WaitForExit runs on the thread pool, and stderr
                // text is awaited only to drain it.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> error = p.StandardError.ReadToEndAsync(); // drained
                await Task.Run(() => p.WaitForExit());
                await error;
                return (p.ExitCode, await output);
            }
        }

        /// <summary>
        /// Escapes embedded quotes with a backslash and leaves other backslashes as they are.
        /// </summary>
        private static string QuoteArgument(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        /// <summary>Distills ffprobe JSON into MediaInfo; throws on unreadable/corrupt input.</summary>
        public static async Task<MediaInfo> ProbeAsync(string file)
        {
            (int code, string json) = await RunAsync(AppPaths.FFprobeExe,
                "-v error -print_format json -show_format -show_streams " + QuoteArgument(file));
            if (code != 0)
            {
                throw new InvalidDataException(Translator.Get("ErrCorrupt"));
            }
            JObject Root = JObject.Parse(json);
            MediaInfo Info = new MediaInfo();
            CultureInfo Inv = CultureInfo.InvariantCulture;
            // The invariant culture makes a '.' decimal point parse the same under any user
            // locale. A missing or unparsable value leaves 0.
            double.TryParse((string)Root["format"]?["duration"], NumberStyles.Float, Inv, out double duration);
            long.TryParse((string)Root["format"]?["size"], out long size);
            Info.Duration = duration;
            Info.Size = size;
            foreach (JToken stream in Root["streams"] ?? new JArray())
            {
                string Type = (string)stream["codec_type"];
                // VideoCodec also serves as the found flag: once it is set, later video streams
                // are skipped.
                if (Type == "video" && Info.VideoCodec == null &&
                    ((int?)stream["disposition"]?["attached_pic"] ?? 0) != 1)
                {
                    Info.VideoCodec = (string)stream["codec_name"];
                    Info.Width = (int?)stream["width"] ?? 0;
                    Info.Height = (int?)stream["height"] ?? 0;
                    Info.Fps = ParseRate((string)stream["avg_frame_rate"]);
                    // The stream duration is used only when the format duration was missing or not
                    // positive.
                    if (Info.Duration <= 0 && double.TryParse((string)stream["duration"], NumberStyles.Float, Inv, out double d))
                    {
                        Info.Duration = d;
                    }
                    string RotTag = (string)stream["tags"]?["rotate"];
                    if (RotTag != null && int.TryParse(RotTag, out int rot))
                    {
                        Info.Rotation = rot; // legacy rotate tag
                    }
                    // A display-matrix rotation in side data overrides the rotate tag, and with
                    // several entries the last one wins. The value is truncated, so -90.0 becomes
                    // -90.
                    foreach (JToken sd in stream["side_data_list"] ?? new JArray())
                    {
                        if (sd["rotation"] != null)
                        {
                            Info.Rotation = (int)(double)sd["rotation"]; // display matrix
                        }
                    }
                }
                else if (Type == "audio" && Info.AudioCodec == null)
                {
                    Info.AudioCodec = (string)stream["codec_name"];
                }
            }
            if (Info.VideoCodec == null)
            {
                throw new InvalidDataException(Translator.Get("ErrCorrupt"));
            }
            return Info;
        }

        /// <summary>
        /// Turns ffprobe rates such as "30000/1001" into about 29.97. "0/0" has no positive
        /// denominator, so it falls through to the plain-number parse, which fails and returns 0;
        /// "25" returns 25.
        /// </summary>
        private static double ParseRate(string rate)
        {
            if (string.IsNullOrEmpty(rate))
            {
                return 0;
            }
            string[] parts = rate.Split('/');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0)
            {
                return n / d;
            }
            return double.TryParse(rate, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0;
        }

        /// <summary>One poster frame at <paramref name="seconds"/>, scaled to <paramref name="width"/>. False on failure.</summary>
        public static async Task<bool> GrabFrameAsync(string file, double seconds, string jpgPath, int width = 960)
        {
            try
            {
                // Removing an old frame first means the File.Exists check below succeeds only for
                // a file this call wrote.
                if (File.Exists(jpgPath))
                {
                    File.Delete(jpgPath);
                }
                // -ss placed before -i seeks in the input. The time is written in invariant
                // culture with up to three decimals, so 12.34567 becomes 12.346. The scale filter
                // takes min(width, iw), so frames are never upscaled, and -2 keeps the aspect
                // ratio with an even height.
                string Args = string.Format(CultureInfo.InvariantCulture,
                    "-hide_banner -v error -y -ss {0:0.###} -i {1} -frames:v 1 -vf \"scale='min({2},iw)':-2\" -q:v 3 {3}",
                    seconds, QuoteArgument(file), width, QuoteArgument(jpgPath));
                (int code, _) = await RunAsync(AppPaths.FFmpegExe, Args);
                return code == 0 && File.Exists(jpgPath);
            }
            catch
            {
                // Any exception, including ffmpeg failing to start, becomes false.
                return false;
            }
        }
    }

    public static class DisplayFormat
    {
        /// <summary>Human size: KB/MB/GB (binary 1024 steps).</summary>
        public static string Size(long bytes)
        {
            // Sizes use the user's decimal separator. For example, 1,572,864 bytes gives 1.5 MB
            // and 3,221,225,472 gives 3 GB.
            if (bytes >= 1024L * 1024 * 1024)
            {
                return (bytes / 1024.0 / 1024 / 1024).ToString("0.##", CultureInfo.CurrentCulture) + " GB";
            }
            if (bytes >= 1024L * 1024)
            {
                return (bytes / 1024.0 / 1024).ToString("0.#", CultureInfo.CurrentCulture) + " MB";
            }
            // Integer division; anything under 1024 bytes, including 0 or a negative value, shows
            // as 1 KB.
            return Math.Max(1, bytes / 1024) + " KB";
        }

        public static string Time(double seconds)
        {
            // Negative input clamps to 0. Hours come from TotalHours and are not capped at 24, so
            // 90000 s gives 25:00:00, while 59 s gives 00:59.
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return ts.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds)
                                      : string.Format("{0:00}:{1:00}", ts.Minutes, ts.Seconds);
        }
    }
}
