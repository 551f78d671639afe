/*
 * Draws a timeline bar and turns mouse drags on it into edits of a time range and a playhead, all
 * in the units of Duration. TimeToX and XToTime map time to pixels across a track inset by one
 * handle width on each side, so both handles fit outside the selection. OnRender draws the rail,
 * the CutRange marks, the selection and its two handles, and the playhead from the dependency
 * properties. A mouse press picks a drag target with HitTestHandle and captures the mouse.
 * ApplyDrag then updates the properties and raises SelectionChanged and SeekRequested until the
 * button is released or capture is lost.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyVideoCompressor.Views
{
    /// <summary>
    /// 動画のトリム範囲を直接つまんで指定するスライダー。
    /// 左端ハンドルで開始位置、右端ハンドルで終了位置、中央でプレビューの
    /// 再生位置をそれぞれドラッグでき、カット済み区間と現在の選択範囲が
    /// 一目で分かる。
    /// </summary>
    public class RangeTimeline : FrameworkElement
    {
        private enum DragTarget { None, Start, End, Position }

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register(nameof(Duration), typeof(double), typeof(RangeTimeline),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SelectionStartProperty =
            DependencyProperty.Register(nameof(SelectionStart), typeof(double), typeof(RangeTimeline),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SelectionEndProperty =
            DependencyProperty.Register(nameof(SelectionEnd), typeof(double), typeof(RangeTimeline),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(double), typeof(RangeTimeline),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MarksProperty =
            DependencyProperty.Register(nameof(Marks), typeof(IEnumerable), typeof(RangeTimeline),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        static RangeTimeline()
        {
            // The control is not focusable by default, so clicking it leaves keyboard focus where
            // it was.
            FocusableProperty.OverrideMetadata(typeof(RangeTimeline), new FrameworkPropertyMetadata(false));
        }

        public RangeTimeline()
        {
            SnapsToDevicePixels = true;
            Cursor = Cursors.Hand;
        }

        public double Duration { get => (double)GetValue(DurationProperty); set => SetValue(DurationProperty, value); }
        public double SelectionStart { get => (double)GetValue(SelectionStartProperty); set => SetValue(SelectionStartProperty, value); }
        public double SelectionEnd { get => (double)GetValue(SelectionEndProperty); set => SetValue(SelectionEndProperty, value); }
        public double Position { get => (double)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public IEnumerable Marks { get => (IEnumerable)GetValue(MarksProperty); set => SetValue(MarksProperty, value); }

        /// <summary>ドラッグ中のシーク要求（プレビューへ）。</summary>
        public event Action<double> SeekRequested;
        /// <summary>選択範囲（開始・終了）が変更された。</summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// IsEnabled does not trigger a redraw by itself, but OnRender picks the selection colour
        /// from it, so a change forces one.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs E)
        {
            base.OnPropertyChanged(E);
            if (E.Property == IsEnabledProperty) InvalidateVisual();
        }

        protected override Size MeasureOverride(Size AvailableSize)
        {
            // The height is fixed at 44. The width fills the available space, or falls back to 200
            // when the space is unbounded.
            return new Size(double.IsInfinity(AvailableSize.Width) ? 200 : AvailableSize.Width, 44);
        }

        // ---- 描画 ----
        private const double HandleWidth = 12;
        private const double TrackInset = 6;
        private double TrackLeft => HandleWidth;
        /// <summary>
        /// The track width is at least 1, so XToTime never divides by zero on a very narrow
        /// control.
        /// </summary>
        private double TrackWidth => Math.Max(1, ActualWidth - HandleWidth * 2);

        /// <summary>
        /// Clamps the time to the range 0 to Duration and maps it onto the track. For example, at
        /// ActualWidth 224 the track runs from 12 and is 200 wide, so time 15 of 60 gives 12 + 0.25
        /// × 200 = 62. A non-positive Duration maps every time to the track's left edge.
        /// </summary>
        private double TimeToX(double Time)
        {
            if (Duration <= 0) return TrackLeft;
            return TrackLeft + Math.Max(0, Math.Min(1, Time / Duration)) * TrackWidth;
        }

        /// <summary>
        /// This is the inverse of TimeToX, clamped so that clicks on the handles or the margins
        /// give 0 or Duration.
        /// </summary>
        private double XToTime(double X)
        {
            if (Duration <= 0) return 0;
            return Math.Max(0, Math.Min(1, (X - TrackLeft) / TrackWidth)) * Duration;
        }

        private Brush GetBrush(string Key, Color Fallback)
        {
            return (TryFindResource(Key) as Brush) ?? new SolidColorBrush(Fallback);
        }

        protected override void OnRender(DrawingContext Dc)
        {
            double W = ActualWidth, H = ActualHeight;
            // Nothing is drawn when the control is too small for the track inset or the handles.
            if (W <= TrackLeft * 2 || H <= TrackInset * 2) return;

            var Accent = GetBrush("Brush.Accent", Color.FromRgb(0x0D, 0x0D, 0x0D));
            var AccentSoft = GetBrush("Brush.AccentSoft", Color.FromRgb(0xEC, 0xEC, 0xEC));
            var Track = GetBrush("Brush.SurfaceSunken", Color.FromRgb(0xED, 0xED, 0xED));
            var Danger = GetBrush("Brush.Danger", Color.FromRgb(0xE0, 0x2E, 0x2A));
            var TextBrush = GetBrush("Brush.Text", Color.FromRgb(0x19, 0x19, 0x19));
            var Border = GetBrush("Brush.BorderStrong", Color.FromRgb(0xD4, 0xD4, 0xD4));

            // 全域のレール（角丸）。
            double Top = TrackInset;
            double Height = H - TrackInset * 2;
            var Rail = new Rect(0, Top, W, Height);
            Dc.DrawRoundedRectangle(Track, null, Rail, 6, 6);

            // A transparent fill over the whole area makes every pixel hit-testable, so clicks in
            // the margins still reach the mouse handlers.
            Dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));

            if (Duration <= 0)
            {
                return;
            }

            if (Marks != null)
            {
                // The resource brush may be frozen, so a modifiable clone carries the 35% opacity.
                // Freezing the clone afterwards lets it be used for every mark.
                var MarkBrush = Danger.CloneCurrentValue();
                MarkBrush.Opacity = 0.35;
                MarkBrush.Freeze();
                foreach (var M in Marks)
                {
                    // Only CutRange items are drawn and any other item is skipped. Each mark is at
                    // least 2 pixels wide, so very short cuts stay visible.
                    if (M is CutRange Cut)
                    {
                        double X1 = TimeToX(Cut.Start);
                        double X2 = TimeToX(Cut.End);
                        Dc.DrawRectangle(MarkBrush, null, new Rect(X1, Top, Math.Max(2, X2 - X1), Height));
                    }
                }
            }

            var SelectionBrush = IsEnabled ? Accent : Border;
            double SelStart = TimeToX(SelectionStart), SelEnd = TimeToX(SelectionEnd);
            var Selection = new Rect(SelStart, Top, Math.Max(0, SelEnd - SelStart), Height);
            Dc.DrawRectangle(AccentSoft, null, Selection);
            // The selection is shown as a soft fill with a 2-pixel border on its top and bottom
            // edges. It takes the border colour when the control is disabled.
            Dc.DrawRectangle(SelectionBrush, null, new Rect(SelStart, Top, Selection.Width, 2));
            Dc.DrawRectangle(SelectionBrush, null, new Rect(SelStart, Top + Height - 2, Selection.Width, 2));

            // The start handle sits just left of the selection start and the end handle just right
            // of the selection end, so neither one covers the selected span.
            DrawHandle(Dc, new Rect(SelStart - HandleWidth, Top, HandleWidth, Height), SelectionBrush, true);
            DrawHandle(Dc, new Rect(SelEnd, Top, HandleWidth, Height), SelectionBrush, false);

            // Rounding and adding 0.5 puts the line on the centre of a pixel, so it stays crisp.
            // The dot at the top marks the playhead.
            double PosX = Math.Round(TimeToX(Position)) + 0.5;
            var PosPen = new Pen(TextBrush, 2);
            PosPen.Freeze();
            Dc.DrawLine(PosPen, new Point(PosX, 2), new Point(PosX, H - 2));
            Dc.DrawEllipse(TextBrush, null, new Point(PosX, 3), 3.5, 3.5);
        }

        private static void DrawHandle(DrawingContext Dc, Rect Bounds, Brush Fill, bool IsLeft)
        {
            Dc.DrawRoundedRectangle(Fill, null, Bounds, 5, 5);

            // The rounded rectangle is squared off on the side facing the selection by painting a
            // 5-pixel strip over those corners.
            Rect Straight = IsLeft
                ? new Rect(Bounds.Right - 5, Bounds.Top, 5, Bounds.Height)
                : new Rect(Bounds.Left, Bounds.Top, 5, Bounds.Height);
            Dc.DrawRectangle(Fill, null, Straight);

            var Grip = new Pen(Brushes.White, 1.5);
            Grip.Freeze();
            double Mid = Math.Round(Bounds.Left + Bounds.Width / 2) + 0.5;
            double Y = Bounds.Top + Bounds.Height / 2;
            Dc.DrawLine(Grip, new Point(Mid, Y - 6), new Point(Mid, Y + 6));
        }

        // ---- ドラッグ ----
        private DragTarget _drag;

        /// <summary>
        /// The start handle is hit from its outer edge minus 2 pixels to 3 pixels inside the
        /// selection. The end handle is hit the same way, mirrored.
        /// </summary>
        private DragTarget HitTestHandle(double X)
        {
            if (Duration <= 0) return DragTarget.None;
            double SelStart = TimeToX(SelectionStart), SelEnd = TimeToX(SelectionEnd);
            double Tolerance = 3;

            bool StartHit = X >= SelStart - HandleWidth - 2 && X <= SelStart + Tolerance;
            bool EndHit = X >= SelEnd - Tolerance && X <= SelEnd + HandleWidth + 2;

            // 開始端と終了端が重なっているときだけ距離で優先度を決める。
            if (StartHit && EndHit)
                return Math.Abs(X - (SelStart - HandleWidth / 2)) <= Math.Abs(X - (SelEnd + HandleWidth / 2))
                    ? DragTarget.Start : DragTarget.End;
            if (StartHit) return DragTarget.Start;
            if (EndHit) return DragTarget.End;
            return DragTarget.None;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs E)
        {
            base.OnMouseLeftButtonDown(E);
            if (Duration <= 0) return;
            double X = E.GetPosition(this).X;
            _drag = HitTestHandle(X);
            // A press away from both handles becomes a playhead drag, so a plain click seeks at
            // once. Capturing the mouse keeps the drag going when the pointer leaves the control.
            if (_drag == DragTarget.None) _drag = DragTarget.Position;
            CaptureMouse();
            ApplyDrag(X);
            E.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs E)
        {
            base.OnMouseMove(E);
            double X = E.GetPosition(this).X;
            if (_drag != DragTarget.None && IsMouseCaptured) ApplyDrag(X);
            else Cursor = HitTestHandle(X) != DragTarget.None ? Cursors.SizeWE : Cursors.Hand;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs E)
        {
            base.OnMouseLeftButtonUp(E);
            if (IsMouseCaptured) ReleaseMouseCapture();
            _drag = DragTarget.None;
        }

        /// <summary>
        /// Resetting the target here ends the drag when capture is taken away without a button-up.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs E)
        {
            base.OnLostMouseCapture(E);
            _drag = DragTarget.None;
        }

        private void ApplyDrag(double X)
        {
            double T = XToTime(X);
            // MinGap keeps the start at least 0.1 below the end, or at most Duration apart when
            // Duration is shorter. For example, with Duration 60 and SelectionEnd 30, dragging the
            // start to 45 stops it at 29.9.
            double MinGap = Math.Min(0.1, Duration);
            switch (_drag)
            {
                case DragTarget.Start:
                    T = Math.Max(0, Math.Min(T, SelectionEnd - MinGap));
                    SelectionStart = T;
                    // The playhead follows the dragged edge, and the seek request lets the preview
                    // show the frame at the new boundary.
                    Position = T;
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                    SeekRequested?.Invoke(T);
                    break;
                case DragTarget.End:
                    T = Math.Min(Duration, Math.Max(T, SelectionStart + MinGap));
                    SelectionEnd = T;
                    Position = T;
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                    SeekRequested?.Invoke(T);
                    break;
                // Moving the playhead raises only SeekRequested. The selection and
                // SelectionChanged stay untouched.
                case DragTarget.Position:
                    Position = T;
                    SeekRequested?.Invoke(T);
                    break;
            }
        }
    }
}
