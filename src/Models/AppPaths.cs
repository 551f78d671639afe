/*
 * Resolves where the bundled tools live and where per-user data and scratch files go. Tool paths
 * are built from the executable's base directory, with ffmpeg and ffprobe in an ffmpeg subfolder.
 * DataDir and TempDir create their folder on every read, so callers can write into the returned
 * path at once.
 */
using System.IO;

namespace EasyVideoCompressor.Models
{
    public static class AppPaths
    {
        /// <summary>
        /// Captured once when the class is first used.
        /// </summary>
        public static string AppDir { get; } = System.AppDomain.CurrentDomain.BaseDirectory;
        public static string FFmpegDir { get { return Path.Combine(AppDir, "ffmpeg"); } }
        public static string FFmpegExe { get { return Path.Combine(FFmpegDir, "ffmpeg.exe"); } }
        public static string FFprobeExe { get { return Path.Combine(FFmpegDir, "ffprobe.exe"); } }
        public static string EvcVideoExe { get { return Path.Combine(AppDir, "evc-video.exe"); } }

        public static string DataDir
        {
            get
            {
                string Dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "EasyVideoCompressor");
                Directory.CreateDirectory(Dir);
                return Dir;
            }
        }

        public static string TempDir
        {
            get
            {
                string Dir = Path.Combine(Path.GetTempPath(), "EasyVideoCompressor");
                Directory.CreateDirectory(Dir);
                return Dir;
            }
        }
    }
}
