using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EasyVideoCompressor
{
    /// <summary>
    /// Vorschaubild mit Zuschneide-Overlay: abgedunkelter Bereich außerhalb des
    /// Ausschnitts, Handles und Drittel-Raster. Der Ausschnitt wird über den
    /// Ankerpunkt (AnchorX/AnchorY) oder eine freie Region gesetzt und per
    /// Mausrad verkleinert oder vergrößert.
    /// </summary>
    public class CropPreview : FrameworkElement
    {
        private const double HandleSize = 11;
        private const double MinSide = 28; // kleinste Kantenlänge in der Anzeige

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(BitmapSource), typeof(CropPreview), Render(null));
        public static readonly DependencyProperty RatioProperty =
            DependencyProperty.Register(nameof(Ratio), typeof(double), typeof(CropPreview), Render(0d));
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register(nameof(Mode), typeof(string), typeof(CropPreview), Render("crop"));
        public static readonly DependencyProperty AnchorXProperty =
            DependencyProperty.Register(nameof(AnchorX), typeof(double), typeof(CropPreview), Render(0.5));
        public static readonly DependencyProperty AnchorYProperty =
            DependencyProperty.Register(nameof(AnchorY), typeof(double), typeof(CropPreview), Render(0.5));
        // Anteilige Rect-Koordinaten (0–1) des benutzerdefinierten Ausschnitts
        // relativ zum Bild. Empty = Standard (größtmöglicher Ausschnitt im Verhältnis).
        public static readonly DependencyProperty RegionProperty =
            DependencyProperty.Register(nameof(Region), typeof(Rect), typeof(CropPreview), Render(Rect.Empty));

        private static FrameworkPropertyMetadata Render(object def)
            => new FrameworkPropertyMetadata(def, FrameworkPropertyMetadataOptions.AffectsRender);

        public BitmapSource Source { get => (BitmapSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public double Ratio { get => (double)GetValue(RatioProperty); set => SetValue(RatioProperty, value); }
        public string Mode { get => (string)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
        public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
        public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
        public Rect Region { get => (Rect)GetValue(RegionProperty); set => SetValue(RegionProperty, value); }

        // Wird gefeuert, sobald der Anwender den Ausschnitt per Maus verschiebt.
        public event EventHandler AnchorChanged;
        // Wird gefeuert, sobald der Anwender einen freien Ausschnitt zeichnet.
        public event EventHandler RegionChanged;

        public CropPreview()
        {
            SnapsToDevicePixels = true;
            ClipToBounds = true;
            // Kein Tastatur-Fokus - nur per Maus klick-/ziehbar.
            Focusable = false;
        }

        // Setzt den Ausschnitt wieder auf das Standardmaß.
        public void ResetRegion()
        {
            if (Region.IsEmpty) return;
            Region = Rect.Empty;
            RegionChanged?.Invoke(this, EventArgs.Empty);
        }

        private Rect ImageRect()
        {
            var src = Source;
            if (src is null || src.PixelWidth == 0 || ActualWidth <= 0 || ActualHeight <= 0) return Rect.Empty;
            // Uniform scale that fits the whole picture into the control and centres it, so bars
            // appear on one axis only. Example: 1920x1080 in 400x300 gives scale 0.2083, 400x225
            // at y 37.5.
            var scale = Math.Min(ActualWidth / src.PixelWidth, ActualHeight / src.PixelHeight);
            var w = src.PixelWidth * scale;
            var h = src.PixelHeight * scale;
            return new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h);
        }

        /// <summary>
        /// Fit mode and a ratio of 0 or less both mean no cut-out, which disables every mouse
        /// interaction below.
        /// </summary>
        private bool CropActive => Ratio > 0 && Mode == "crop";

        // Größtmöglicher Ausschnitt im Verhältnis, am Ankerpunkt verschoben.
        private Rect MaxRect(Rect img)
        {
            // Picture wider than the ratio: full height, width shortened; AnchorX 0 puts the
            // cut-out at the left edge and 1 at the right edge.
            if (img.Width / img.Height > Ratio)
            {
                var w = img.Height * Ratio;
                return new Rect(img.X + (img.Width - w) * AnchorX, img.Y, w, img.Height);
            }
            // Picture narrower than the ratio: full width, height shortened; AnchorY places it
            // vertically in the same way.
            var h = img.Width / Ratio;
            return new Rect(img.X, img.Y + (img.Height - h) * AnchorY, img.Width, h);
        }

        // Benutzerdefinierter Ausschnitt in Anzeige-Koordinaten (relativer Rect -> Pixel).
        private Rect RegionRect(Rect img)
        {
            var r = Region;
            if (r.IsEmpty || img.IsEmpty) return Rect.Empty;
            // Region holds fractions of the picture, so the cut-out stays in place when the
            // control is resized.
            var rect = new Rect(img.X + r.X * img.Width, img.Y + r.Y * img.Height,
                                r.Width * img.Width, r.Height * img.Height);
            // Zu kleine Regionen oder solche mit abweichendem Verhältnis
            // werden verworfen.
            if (rect.Width < 2 || rect.Height < 2
                || Math.Abs(rect.Width / rect.Height / Ratio - 1) > 0.03) return Rect.Empty;
            return rect;
        }

        // Sichtbarer Ausschnitt in Anzeige-Koordinaten: die freie Region, sonst der
        // größtmögliche Ausschnitt im Verhältnis.
        private Rect CropRect(Rect img)
        {
            if (img.IsEmpty || !CropActive) return Rect.Empty;
            var region = RegionRect(img);
            return region.IsEmpty ? MaxRect(img) : region;
        }

        // Berechnet die Region aus einem Pixel-Rect im Bild (schreibt Werte).
        private void SetRegion(Rect img, Rect pixels)
        {
            // Inverse of RegionRect: display pixels back to fractions of the picture rectangle.
            Region = new Rect(
                (pixels.X - img.X) / img.Width, (pixels.Y - img.Y) / img.Height,
                pixels.Width / img.Width, pixels.Height / img.Height);
            RegionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var bg = TryFindResource("Brush.SurfaceSunken") as Brush ?? Brushes.WhiteSmoke;
            dc.DrawRectangle(bg, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var img = ImageRect();
            if (img.IsEmpty) return;
            dc.DrawImage(Source, img);
            if (Ratio <= 0) return;

            var shade = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            var line = new Pen(Brushes.White, 2);

            if (Mode == "crop")
            {
                var c = CropRect(img);
                // Abdunkelung außerhalb des Ausschnitts (4 Streifen).
                dc.DrawRectangle(shade, null, new Rect(img.X, img.Y, img.Width, Math.Max(0, c.Y - img.Y)));
                dc.DrawRectangle(shade, null, new Rect(img.X, c.Bottom, img.Width, Math.Max(0, img.Bottom - c.Bottom)));
                dc.DrawRectangle(shade, null, new Rect(img.X, c.Y, Math.Max(0, c.X - img.X), c.Height));
                dc.DrawRectangle(shade, null, new Rect(c.Right, c.Y, Math.Max(0, img.Right - c.Right), c.Height));
                dc.DrawRectangle(null, line, c);
                var thin = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1);
                for (int i = 1; i < 3; i++)
                {
                    dc.DrawLine(thin, new Point(c.X + c.Width * i / 3, c.Y), new Point(c.X + c.Width * i / 3, c.Bottom));
                    dc.DrawLine(thin, new Point(c.X, c.Y + c.Height * i / 3), new Point(c.Right, c.Y + c.Height * i / 3));
                }
                // Ecken-Handles als Zugangspunkt für eine Größenänderung.
                var handle = Brushes.White;
                var hp = new Pen(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), 1);
                foreach (var pt in Corners(c))
                    dc.DrawRectangle(handle, hp,
                        new Rect(pt.X - HandleSize / 2, pt.Y - HandleSize / 2, HandleSize, HandleSize));
            }
            else
            {
                // Fit: der Hintergrund füllt den Rahmen. Gestrichelte Linie zeigt,
                // wie weit er über das Bild hinaus reicht.
                Rect bgRect;
                // Fit mode mirrors MaxRect: the frame grows past the picture on the short axis
                // instead of shrinking, and is centred.
                if (img.Width / img.Height > Ratio)
                {
                    var h = img.Width / Ratio;
                    bgRect = new Rect(img.X, img.Y - (h - img.Height) / 2, img.Width, h);
                }
                else
                {
                    var w = img.Height * Ratio;
                    bgRect = new Rect(img.X - (w - img.Width) / 2, img.Y, w, img.Height);
                }
                // Clipped to the control because the enlarged frame can reach outside it.
                bgRect.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));
                var dash = new Pen(Brushes.White, 2) { DashStyle = DashStyles.Dash };
                dc.DrawRectangle(null, dash, bgRect);
            }
        }

        private static Point[] Corners(Rect r)
            => new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };

        // Liegt der Punkt in der Nähe einer Ecke, gibt OppositeCorner
        // die gegenüberliegende Ecke zurück - sie bleibt beim Skalieren
        // als feststehender Anker liegen.
        private static Point? OppositeCorner(Rect crop, Point p)
        {
            var corners = Corners(crop);
            // Corners are in cyclic order, so index plus 2 is always the diagonal opposite.
            for (int i = 0; i < 4; i++)
                if ((p - corners[i]).Length <= HandleSize + 3)
                    return corners[(i + 2) % 4];
            return null;
        }

        // Ziehvorgänge: nichts / Ankerpunkt verschieben / Ausschnitt verschieben /
        // Ausschnitt an einer Ecke skalieren / neuen Ausschnitt aufziehen.
        private enum Drag { None, Anchor, Move, Resize, Draw }

        private Drag _drag;
        private Point _dragStart;       // Mausposition beim Ziehbeginn
        private double _anchorStartX, _anchorStartY;
        private Rect _rectStart;        // verwendeter Ausschnitt beim Ziehbeginn (Pixel)
        private Point _fixedCorner;     // feststehende Ecke beim Skalieren/Zeichnen

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var img = ImageRect();
            if (img.IsEmpty || !CropActive) return;   // Fit-Methode: nichts da zum Anfassen
            var rect = CropRect(img);
            var p = e.GetPosition(this);
            _dragStart = p;
            // Start values are saved, and each move is computed from them rather than added up
            // step by step, so rounding does not drift.
            _rectStart = rect;
            _anchorStartX = AnchorX;
            _anchorStartY = AnchorY;

            // The checks run as corner, then interior, then the rest of the picture. A click
            // outside the picture starts no drag and does not capture the mouse.
            var corner = OppositeCorner(rect, p);
            if (corner.HasValue)
            {
                // Nahe einer Ecke: Ausschnitt skalieren, die gegenüberliegende
                // Ecke bleibt fest.
                _drag = Drag.Resize;
                _fixedCorner = corner.Value;
            }
            else if (rect.Contains(p))
            {
                // Innerhalb des Ausschnitts: ohne freien Ausschnitt den Ankerpunkt
                // verschieben, sonst den freien Ausschnitt selbst.
                _drag = RegionRect(img).IsEmpty ? Drag.Anchor : Drag.Move;
            }
            else if (img.Contains(p))
            {
                // Neuer Ausschnitt: zeichnen, mit dem Klickpunkt als Anker.
                _drag = Drag.Draw;
                _fixedCorner = p;
            }
            else return;
            CaptureMouse();
        }

        // Baut einen Ausschnitt im Verhältnis, dessen Ecke am festen Anker liegt
        // und dessen diagonal gegenüberliegende Ecke dem Mauszeiger folgt. Die
        // Größe bleibt im Bildrahmen.
        private Rect RatioRect(Rect img, Point fixedCorner, Point pos)
        {
            var dx = pos.X - fixedCorner.X;
            var dy = pos.Y - fixedCorner.Y;
            var sx = dx >= 0 ? 1 : -1;
            var sy = dy >= 0 ? 1 : -1;
            // Verfügbarer Platz in Zugrichtung.
            double availableW = sx > 0 ? img.Right - fixedCorner.X : fixedCorner.X - img.Left;
            double availableH = sy > 0 ? img.Bottom - fixedCorner.Y : fixedCorner.Y - img.Top;
            // Breite aus der Mausbewegung, auf den verfügbaren Platz begrenzt und
            // - soweit Platz ist - nicht kleiner als die Mindestgröße.
            var w = Math.Max(Math.Abs(dx), Math.Abs(dy) * Ratio);
            // The cut-out is limited so that both width and height fit between the fixed corner
            // and the picture edge in the drag direction.
            w = Math.Min(w, Math.Min(availableW, availableH * Ratio));
            // The minimum side applies only where that much room exists, so the cut-out never
            // grows outside the picture.
            w = Math.Max(w, Math.Min(MinSide, Math.Min(availableW, availableH * Ratio)));
            var h = w / Ratio;
            var x0 = sx > 0 ? fixedCorner.X : fixedCorner.X - w;
            var y0 = sy > 0 ? fixedCorner.Y : fixedCorner.Y - h;
            return new Rect(x0, y0, w, h);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var img = ImageRect();
            var rect = CropRect(img);
            var p = e.GetPosition(this);

            if (_drag == Drag.None)
            {
                // Cursor-Rückmeldung im Ruhezustand.
                if (rect.IsEmpty) Cursor = Cursors.Arrow;
                else if (OppositeCorner(rect, p).HasValue) Cursor = Cursors.SizeNWSE;
                else if (rect.Contains(p)) Cursor = Cursors.SizeAll;
                else Cursor = img.Contains(p) ? Cursors.Cross : Cursors.Arrow;   // außerhalb des Ausschnitts: neuer Ausschnitt
                return;
            }
            switch (_drag)
            {
                case Drag.Anchor:
                {
                    var d = p - _dragStart;
                    // The anchor only moves within the free space. Example: picture 400 wide with
                    // a 200 wide cut-out gives range 200, so a 50 pixel drag moves AnchorX by
                    // 0.25. A range at or below 0.5 pixels is skipped to avoid dividing by almost
                    // zero.
                    var rangeX = img.Width - _rectStart.Width;
                    var rangeY = img.Height - _rectStart.Height;
                    if (rangeX > 0.5) AnchorX = Math.Max(0, Math.Min(1, _anchorStartX + d.X / rangeX));
                    if (rangeY > 0.5) AnchorY = Math.Max(0, Math.Min(1, _anchorStartY + d.Y / rangeY));
                    AnchorChanged?.Invoke(this, EventArgs.Empty);
                    break;
                }
                case Drag.Move:
                {
                    var d = p - _dragStart;
                    // The cut-out is kept inside the picture while its size stays fixed.
                    var x = Math.Max(img.Left, Math.Min(img.Right - _rectStart.Width, _rectStart.X + d.X));
                    var y = Math.Max(img.Top, Math.Min(img.Bottom - _rectStart.Height, _rectStart.Y + d.Y));
                    SetRegion(img, new Rect(x, y, _rectStart.Width, _rectStart.Height));
                    break;
                }
                case Drag.Resize:
                case Drag.Draw:
                {
                    // The mouse is clamped to the picture so RatioRect never sees a point outside
                    // it.
                    var clamped = new Point(
                        Math.Max(img.Left, Math.Min(img.Right, p.X)),
                        Math.Max(img.Top, Math.Min(img.Bottom, p.Y)));
                    // Beim Zeichnen erst übernehmen, sobald die Maus ein Stück
                    // bewegt wurde - ein einfacher Klick erzeugt keinen Ausschnitt.
                    if (_drag == Drag.Draw && (clamped - _fixedCorner).Length < 4) return;
                    SetRegion(img, RatioRect(img, _fixedCorner, clamped));
                    break;
                }
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var img = ImageRect();
            var rect = CropRect(img);
            if (rect.IsEmpty) return;

            // Ausschnitt um seinen Mittelpunkt verkleinern (Rad vor) oder
            // vergrößern, begrenzt auf das Bild und die Mindestgröße.
            double factor = e.Delta > 0 ? 0.9 : 1 / 0.9;
            var anchorCenter = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            var maxWidth = Math.Min(img.Width, img.Height * Ratio);
            // The width is held between the minimum side, or the maximum if that is smaller, and
            // the largest cut-out that fits.
            var w = Math.Max(Math.Min(MinSide, maxWidth), Math.Min(maxWidth, rect.Width * factor));
            var h = w / Ratio;
            // The new cut-out keeps the old centre where it can; at an edge it is pushed back
            // inside the picture.
            var x = Math.Max(img.Left, Math.Min(img.Right - w, anchorCenter.X - w / 2));
            var y = Math.Max(img.Top, Math.Min(img.Bottom - h, anchorCenter.Y - h / 2));
            SetRegion(img, new Rect(x, y, w, h));
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // This also ends a drag when capture is lost by other means, such as a window switch,
            // so no drag state is left behind.
            _drag = Drag.None;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_drag != Drag.None)
            {
                _drag = Drag.None;
                ReleaseMouseCapture();
            }
        }
    }
}
