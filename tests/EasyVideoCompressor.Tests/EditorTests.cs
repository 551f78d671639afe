using System.Linq;
using EasyVideoCompressor.Loc;
using EasyVideoCompressor.Models;
using EasyVideoCompressor.Views;
using Xunit;

namespace EasyVideoCompressor.Tests
{
    /// <summary>The editor's rules for what a clip keeps, on a 10 s clip.</summary>
    public class EditorTests
    {
        /// <summary>
        /// A 10 s clip with the given cuts, added in the order given.
        /// </summary>
        private static EditClip ClipWith(params (double Start, double End)[] Cuts)
        {
            var Clip = new EditClip(new FileItem("clip.mp4") { Media = new MediaInfo { Duration = 10 } });
            foreach (var (Start, End) in Cuts) Clip.Cuts.Add(new CutRange(Start, End));
            return Clip;
        }

        [Fact]
        public void OverlappingNestedAndTouchingCutsKeepTheGaps()
        {
            // Overlapping 2-4 and 3-6, nested 7-9 inside 6.5-9.5, given out of order.
            var Clip = ClipWith((3, 6), (6.5, 9.5), (2, 4), (7, 9));
            // The cuts merge to 2-6 and 6.5-9.5, so the gaps are 0-2, 6-6.5 and 9.5-10, making 2 +
            // 0.5 + 0.5 = 3 s kept.
            Assert.Equal(new[] { (0.0, 2.0), (6.0, 6.5), (9.5, 10.0) }, Clip.Kept.ToArray());
            Assert.Equal(3.0, Clip.KeptSeconds, 6);

            // Touching cuts leave nothing between them.
            Assert.Equal(new[] { (0.0, 1.0), (5.0, 10.0) }, ClipWith((1, 3), (3, 5)).Kept.ToArray());
        }

        [Fact]
        public void SliversOfAtMostFiftyMillisecondsAreDropped()
        {
            // The gaps are 50, 40 and 40 ms, all at or under the limit, so nothing is kept.
            var Clip = ClipWith((0.05, 4), (4.04, 9.96));
            Assert.Empty(Clip.Kept);
            Assert.Equal(0, Clip.KeptSeconds);
            // Gaps of 60 ms and 100 ms are over the limit and stay.
            Assert.Equal(new[] { (0.0, 0.06), (9.9, 10.0) }, ClipWith((0.06, 9.9)).Kept.ToArray());
        }

        [Fact]
        public void SummaryTellsDurationCutsAndKeptTime()
        {
            // The expected text comes from the English pack, and the language is process-wide.
            LanguageManager.Instance.Language = "en";
            var Clip = ClipWith();
            Assert.Equal(Translator.Format("EditorClipInfoNone", "00:10"), Clip.Summary);

            string Raised = null;
            Clip.PropertyChanged += (S, E) => Raised = E.PropertyName;
            Clip.Cuts.Add(new CutRange(2, 4));
            Clip.Cuts.Add(new CutRange(5, 8));
            // Only the last property name raised is recorded, and it must be Summary.
            Assert.Equal(nameof(EditClip.Summary), Raised);
            // Cuts of 2 s and 3 s leave 5 s of the 10 s clip.
            Assert.Equal(Translator.Format("EditorClipInfo", "00:10", 2, "00:05"), Clip.Summary);
        }

        [Theory]
        [InlineData(90, 1080, 1920)]
        [InlineData(180, 1920, 1080)]
        public void DisplaySizeSwapsOnAQuarterTurn(int Rotation, int Width, int Height)
        {
            // 90 swaps width and height; 180 leaves them as they are.
            var Media = new MediaInfo { Width = 1920, Height = 1080, Rotation = Rotation };
            Assert.Equal((Width, Height), (Media.DisplayWidth, Media.DisplayHeight));
        }
    }
}
