using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EasyVideoCompressor.Models;
using Xunit;

namespace EasyVideoCompressor.Tests
{
    /// <summary>
    /// The compress run as MainWindow.Start joins it, behind the licence check: a plain JSON
    /// config, since the protected save needs the licensing library. Run alone, so that the pipe
    /// count below sees only its own runs.
    /// </summary>
    [CollectionDefinition(nameof(CompressJobTests), DisableParallelization = true)]
    [Collection(nameof(CompressJobTests))]
    public class CompressJobTests
    {
        /// <summary>
        /// Writes the config and input list under fresh names, then starts the runner. The handler
        /// is attached before RunAsync so the first "start" events are not missed.
        /// </summary>
        private static (EvcVideoRunner, Task<int>, List<RunEvent>) Start(VideoConfig Config, string OutDir, params string[] Inputs)
        {
            TestMedia.LinkTools();
            Assert.True(EvcVideoRunner.IsAvailable);
            string Id = Guid.NewGuid().ToString("N");
            string ConfigPath = Path.Combine(TestMedia.Dir, Id + ".json");
            File.WriteAllText(ConfigPath, Config.ToJson());
            string ListPath = Path.Combine(TestMedia.Dir, Id + ".txt");
            EvcVideoRunner.WriteInputList(ListPath, Inputs.Select(I => (I, (string)null)));

            var Runner = new EvcVideoRunner();
            var Events = new List<RunEvent>();
            // Locked because events may arrive on a thread other than the test's.
            Runner.EventReceived += E => { lock (Events) Events.Add(E); };
            return (Runner, Runner.RunAsync(EvcVideoRunner.BuildArguments(ConfigPath, ListPath, OutDir)), Events);
        }

        [Fact]
        public async Task CompressesEachInputWithinThePresetAndCountsThem()
        {
            string Wide = TestMedia.Video("wide 60fps.mp4", 1600, 900, 60);
            string Small = TestMedia.Video("small.mp4", 320, 180, 25, Audio: false);
            // A text file with a video extension, expected to fail as input 2.
            string Bad = TestMedia.Text("bad.mp4");
            string OutDir = Path.Combine(TestMedia.Dir, "out-" + Guid.NewGuid().ToString("N"));
            Preset Low = Presets.BuiltIn().Single(P => P.NameKey == "PresetWebLow");

            var (Runner, Run, Events) = Start(Low.Config, OutDir, Wide, Small, Bad);
            await Run;

            // Ids follow the input order, counting from 0.
            Assert.Equal(new[] { 0, 1, 2 }, Events.Where(E => E.Event == "start").Select(E => E.Id));
            Assert.Contains(Events, E => E.Event == "progress" && E.Id == 0 && E.Fraction > 0 && E.Overall > 0);
            var Done = Events.Where(E => E.Event == "done").OrderBy(E => E.Id).ToList();
            Assert.Equal(new[] { 0, 1 }, Done.Select(E => E.Id));
            // The reported byte count must match the file actually written.
            Assert.All(Done, E => Assert.Equal(new FileInfo(E.Output).Length, E.Bytes));
            Assert.Equal(2, Events.Single(E => E.Event == "failed").Id);
            var Summary = Events.Last();
            // The summary is always the last event: 2 done, 1 failed, none skipped.
            Assert.Equal(("summary", 2, 1, 0), (Summary.Event, Summary.Ok, Summary.Failed, Summary.Skipped));

            // Scaled into 1280x720 at no more than 30 fps; the small one is never upscaled.
            MediaInfo First = await FFmpegTools.ProbeAsync(Done[0].Output);
            // 1600x900 scales by 0.8 to exactly 1280x720, keeping 16:9.
            Assert.Equal((1280, 720), (First.Width, First.Height));
            Assert.InRange(First.Fps, 1, 30);
            Assert.NotNull(First.AudioCodec);
            MediaInfo Second = await FFmpegTools.ProbeAsync(Done[1].Output);
            Assert.Equal((320, 180), (Second.Width, Second.Height));
        }

        [Fact]
        public async Task OutputBesideTheSourceNeverOverwritesIt()
        {
            string Source = TestMedia.Video("beside.mp4", 320, 180, 25);
            long Before = new FileInfo(Source).Length;

            // An empty output folder puts the result beside its source.
            var (Runner, Run, Events) = Start(new VideoConfig(), "", Source);
            await Run;

            string Output = Events.Single(E => E.Event == "done").Output;
            // The name is taken by the source, so " (2)" is added.
            Assert.Equal(Path.Combine(TestMedia.Dir, "beside (2).mp4"), Output);
            Assert.Equal(Before, new FileInfo(Source).Length);
            File.Delete(Output);
        }

        [Fact]
        public async Task EachRunReleasesItsPipes()
        {
            string Source = TestMedia.Video("small.mp4", 320, 180, 25, Audio: false);
            string OutDir = Path.Combine(TestMedia.Dir, "out-" + Guid.NewGuid().ToString("N"));
            // Counts this process's descriptors that link to pipes. This only works on Linux.
            static int OpenPipes() => Directory.GetFiles("/proc/self/fd").Count(F => new FileInfo(F).LinkTarget?.StartsWith("pipe:") == true);

            // A first run warms up anything opened once per process, so only a per-run leak
            // changes the count.
            await Start(new VideoConfig(), OutDir, Source).Item2;
            int Before = OpenPipes();
            await Start(new VideoConfig(), OutDir, Source).Item2;
            Assert.Equal(Before, OpenPipes());
        }

        [Fact]
        public async Task CancelStopsTheRunAndSkipsTheRest()
        {
            // A minute of 1080p, so the encode is still running when the cancel comes.
            string Long = TestMedia.Make("long.mp4", "-f lavfi -i testsrc2=size=1920x1080:rate=30 -t 60 -c:v mpeg4 -q:v 20");
            var Config = new VideoConfig();
            // Allows the full 1920 width, so the source is encoded at full size and the encode
            // stays slow.
            Config.Video.MaxWidth = 1920;

            // The same file twice leaves a second input to be skipped.
            var (Runner, Run, Events) = Start(Config, Path.Combine(TestMedia.Dir, "cancel-out"), Long, Long);
            var Clock = Stopwatch.StartNew();
            while (!Events.ToList().Any(E => E.Event == "progress") && Clock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
            Runner.Cancel();
            // From here the clock measures only how long the cancel takes.
            Clock.Restart();
            await Run;

            // Well before the runner's 10 s fallback kill: the "cancel" line ended it.
            Assert.True(Clock.Elapsed < TimeSpan.FromSeconds(8), Clock.Elapsed.ToString());
            Assert.True(Runner.CancelRequested);
            Assert.Contains(Events, E => E.Event == "start" && E.Id == 0);
            Assert.DoesNotContain(Events, E => E.Event == "done");
            var Summary = Events.Last();
            // Nothing done and both inputs skipped; the failed count is not checked here.
            Assert.Equal(("summary", 0, 2), (Summary.Event, Summary.Ok, Summary.Skipped));
            // A cancelled encode leaves no partial file behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(TestMedia.Dir, "cancel-out")));
        }
    }
}
