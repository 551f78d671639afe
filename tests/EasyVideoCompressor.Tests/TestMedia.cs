/*
 * Prepares the environment for tests. On first use it symlinks ffmpeg and ffprobe from PATH into
 * the places AppPaths names, along with a stub evc-video found by walking up from the app folder.
 * It then creates a scratch folder for this process. Make, Video and Text all call LinkTools first
 * and write their files into that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EasyVideoCompressor.Models;

namespace EasyVideoCompressor.Tests
{
    /// <summary>
    /// Puts the outside programs where the app looks for them, and makes media files with ffmpeg.
    /// </summary>
    internal static class TestMedia
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "evc-tests-" + Environment.ProcessId);

        /// <summary>
        /// Lazy runs the setup once per process, however many tests call LinkTools.
        /// </summary>
        private static readonly Lazy<bool> Linked = new Lazy<bool>(() =>
        {
            Directory.CreateDirectory(AppPaths.FFmpegDir);
            Link(AppPaths.FFmpegExe, OnPath("ffmpeg"));
            Link(AppPaths.FFprobeExe, OnPath("ffprobe"));
            var Repo = new DirectoryInfo(AppPaths.AppDir);
            while (!File.Exists(Path.Combine(Repo.FullName, "stubs", "evc-video"))) Repo = Repo.Parent;
            Link(AppPaths.EvcVideoExe, Path.Combine(Repo.FullName, "stubs", "evc-video"));
            Directory.CreateDirectory(Dir);
            return true;
        });

        public static void LinkTools() => _ = Linked.Value;

        private static string OnPath(string Name) =>
            Environment.GetEnvironmentVariable("PATH").Split(':').Select(D => Path.Combine(D, Name)).First(File.Exists);

        private static void Link(string At, string Target)
        {
            // CreateSymbolicLink fails if the path already exists, so an older link or file is
            // removed first.
            if (File.Exists(At)) File.Delete(At);
            File.CreateSymbolicLink(At, Target);
        }

        /// <summary>Runs ffmpeg with the given inputs and options into Dir/Name, once.</summary>
        public static string Make(string Name, string Args)
        {
            LinkTools();
            string Output = Path.Combine(Dir, Name);
            // Outputs are reused by name, so two calls with the same name but different Args both
            // get the first file.
            if (File.Exists(Output)) return Output;
            using var P = Process.Start(new ProcessStartInfo(AppPaths.FFmpegExe)
            {
                Arguments = "-hide_banner -v error -y " + Args + " \"" + Output + "\"",
                RedirectStandardError = true
            });
            // stderr is read to the end before waiting, so a full pipe cannot stall ffmpeg; on a
            // nonzero exit that text becomes the exception message.
            string Error = P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode != 0) throw new InvalidOperationException(Error);
            return Output;
        }

        /// <summary>A one-second test picture with a tone.</summary>
        public static string Video(string Name, int Width, int Height, int Fps, bool Audio = true) =>
            Make(Name, $"-f lavfi -i testsrc2=size={Width}x{Height}:rate={Fps} "
                + (Audio ? "-f lavfi -i sine=frequency=440 -shortest " : "")
                + "-t 1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");

        /// <summary>
        /// Unlike Make, this rewrites the file on every call.
        /// </summary>
        public static string Text(string Name)
        {
            LinkTools();
            string Path = System.IO.Path.Combine(Dir, Name);
            File.WriteAllText(Path, "not a video");
            return Path;
        }
    }
}
