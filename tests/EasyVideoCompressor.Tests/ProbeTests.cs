/*
 * Runs the real ffprobe and ffmpeg on small clips made by TestMedia. ProbeAsync must report a
 * clip's facts and refuse files with no video stream. GrabFrameAsync must write a scaled still or
 * return false.
 */
using System.IO;
using System.Threading.Tasks;
using EasyVideoCompressor.Models;
using Xunit;

namespace EasyVideoCompressor.Tests
{
    public class ProbeTests
    {
        [Fact]
        public async Task ProbeReadsTheFactsOfAVideo()
        {
            string Video = TestMedia.Video("probe.mp4", 320, 240, 25);

            MediaInfo Info = await FFmpegTools.ProbeAsync(Video);
            Assert.Equal((320, 240, 0), (Info.Width, Info.Height, Info.Rotation));
            Assert.Equal(25, Info.Fps, 3);
            // Only a range is checked, since encoding may make the one-second clip a little longer
            // or shorter.
            Assert.InRange(Info.Duration, 0.9, 1.2);
            Assert.Equal(new FileInfo(Video).Length, Info.Size);
            Assert.Equal(("h264", "aac"), (Info.VideoCodec, Info.AudioCodec));
        }

        [Fact]
        public async Task ProbeRefusesANonVideoAndAnAudioOnlyFile()
        {
            string Audio = TestMedia.Make("tone.m4a", "-f lavfi -i sine=frequency=440 -t 1 -c:a aac");

            // A text file and an audio-only file must both fail with the same message.
            foreach (string File in new[] { TestMedia.Text("text.mp4"), Audio })
            {
                var Ex = await Assert.ThrowsAsync<InvalidDataException>(() => FFmpegTools.ProbeAsync(File));
                Assert.Equal(Translator.Get("ErrCorrupt"), Ex.Message);
            }
        }

        [Fact]
        public async Task GrabFrameWritesAFrame()
        {
            string Video = TestMedia.Video("frame.mp4", 320, 240, 25);
            string Jpg = Path.Combine(TestMedia.Dir, "frame.jpg");

            Assert.True(await FFmpegTools.GrabFrameAsync(Video, 0.5, Jpg, 160));
            MediaInfo Frame = await FFmpegTools.ProbeAsync(Jpg);
            Assert.Equal((160, 120), (Frame.Width, Frame.Height));
            // The jpg from the first grab exists at this point, so the next assertion shows that a
            // failed grab leaves no file at the output path.
            Assert.False(await FFmpegTools.GrabFrameAsync(TestMedia.Text("noframe.mp4"), 0.5, Jpg));
            Assert.False(File.Exists(Jpg));
        }
    }
}
