/*
 * Builds a fixed-size animated night landscape as one Canvas of vector shapes. A Canvas paints
 * children in insertion order, so Build adds layers back to front: sky, stars, sun, ridges, city,
 * ground grid, palms, and finally a haze band over everything. All randomness comes from one
 * shared seeded generator, so the scene repeats on every launch while the calls and their order
 * stay unchanged. A second Build in the same process continues that sequence and gives a different
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using S = System.Windows.Shapes;

namespace BrivoZa;

/// <summary>
/// "Ночная Рублёвка, 2012": violet-to-magenta sky, a round pink sun with scanline stripes,
/// silver-lavender mountains, a dark city, a magenta perspective grid with retro-road
/// vanishing point, soft twinkling stars and palm-frond silhouettes.
/// Drawn entirely with WPF primitives - no image assets required.
/// </summary>
static partial class Art
{
    public const double W = 1180, H = 700;
    /// <summary>
    /// The sky (to 496) and ridge bases (498) reach a few pixels below this line, so the ground
    /// drawn at Horizon overlaps them without a gap.
    /// </summary>
    public const double Horizon = 492;

    /// <summary>
    /// Every Rnd call consumes from this one generator, so adding, removing or reordering any
    /// random draw shifts every shape drawn after it.
    /// </summary>
    static readonly Random R = new(7);

    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    static SolidColorBrush B(string hex) { var b = new SolidColorBrush(C(hex)); b.Freeze(); return b; }

    static double Rnd(double a, double b) => a + R.NextDouble() * (b - a);

    public static Canvas Build()
    {
        var c = new Canvas { Width = W, Height = H, ClipToBounds = true };
        Sky(c); Stars(c); Sun(c); Hills(c); City(c); Ground(c); Palms(c); Haze(c);
        return c;
    }

    static void Add(Canvas c, UIElement e, double x = 0, double y = 0)
    {
        Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e);
    }

    static void Sky(Canvas c)
    {
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        (double, string)[] stops =
        {
            (0.00, "#07051A"), (0.30, "#170A3A"), (0.50, "#3B1062"),
            (0.62, "#7A1F7E"), (0.69, "#D2457F"), (0.72, "#FF7A63"), (0.74, "#FFB070"),
        };
        foreach (var (o, col) in stops) g.GradientStops.Add(new GradientStop(C(col), o));
        Add(c, new S.Rectangle { Width = W, Height = H - 204, Fill = g }, 0, 0);
    }

    /// <summary>
    /// Loops opacity between from and to. The negative BeginTime starts each element delay seconds
    /// into its cycle, so elements with equal periods still flicker out of step.
    /// </summary>
    static void Twinkle(UIElement e, double from, double to, double secs, double delay)
    {
        var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(secs))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(-delay),
            EasingFunction = new SineEase(),
        };
        e.BeginAnimation(UIElement.OpacityProperty, a);
    }

    static void Stars(Canvas c)
    {
        // concentrated towards the top of the sky
        for (int i = 0; i < 170; i++)
        {
            double r = Rnd(0.8, 2.4);
            // Raising a uniform value to 1.6 skews it toward zero. For example, 0.5 gives about
            // 0.33, which is y ≈ 99 in the 0–300 band.
            double y = Math.Pow(R.NextDouble(), 1.6) * 300.0;
            var s = new S.Ellipse { Width = r, Height = r, Fill = Brushes.White };
            Add(c, s, Rnd(0, W), y);
            Twinkle(s, Rnd(0.1, 0.4), Rnd(0.6, 1.0), Rnd(1.4, 4.5), Rnd(0, 5));
        }
        for (int i = 0; i < 9; i++) // a few soft glowing sparks
        {
            var s = new S.Ellipse { Width = 10, Height = 10,
                Fill = new RadialGradientBrush(C("#CCFFFFFF"), C("#00FFFFFF")) };
            Add(c, s, Rnd(30, 1150), Rnd(10, 220));
            Twinkle(s, 0.25, 1.0, Rnd(2, 5), Rnd(0, 4));
        }
    }

    static void Sun(Canvas c)
    {
        double cx = 790, cy = 400, r = 190;
        // outer corona glow
        var corona = new S.Ellipse { Width = r * 3.6, Height = r * 3.6,
            Fill = new RadialGradientBrush(C("#88FF5E9C"), C("#00FF5E9C")) };
        // The corona is 3.6r wide and offset by 1.8r, which centres it on (cx, cy).
        Add(c, corona, cx - r * 1.8, cy - r * 1.8);
        Twinkle(corona, 0.65, 1.0, 4.5, 0);

        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        g.GradientStops.Add(new GradientStop(C("#FFF3A6"), 0.0));
        g.GradientStops.Add(new GradientStop(C("#FFB25C"), 0.45));
        g.GradientStops.Add(new GradientStop(C("#FF3D7F"), 1.0));

        // classic retro-80s sun: thick at the top, progressively thinner scanlines downward
        var clip = new GeometryGroup { FillRule = FillRule.Nonzero };
        clip.Children.Add(new RectangleGeometry(new Rect(0, 0, r * 2, r * 1.08)));
        // The clip is in the disc's local coordinates, and the top 1.08r (205.2 px) is solid.
        // Tracing the loop: the first bar covers 208.2–224.2, then the gap is 5.6 and the bar
        // 14.4, then 8.2 and 12.8. Bars shrink to a floor of 5 while gaps keep growing, until edge
        // passes 2r.
        double edge = r * 1.08, gap = 3.0, bar = 16.0;
        while (edge < r * 2)
        {
            edge += gap;
            clip.Children.Add(new RectangleGeometry(new Rect(0, edge, r * 2, bar)));
            edge += bar;
            gap += 2.6;
            bar = Math.Max(5.0, bar - 1.6);
        }
        // Only the disc areas under the clip rectangles paint. The part below Horizon is covered
        // by the ground added later.
        var disc = new S.Ellipse { Width = r * 2, Height = r * 2, Fill = g, Clip = clip };
        Add(c, disc, cx - r, cy - r);
    }

    /// <summary>Jagged cropped-mountain ridge silhouette.</summary>
    static S.Path Ridge(double baseY, double minH, double maxH, int points, string top, string bottom)
    {
        // The outline starts and ends at H - 202, below the horizon, and is closed, so the fill
        // reaches past the ground line.
        var pf = new PathFigure { StartPoint = new Point(-20, H - 202), IsClosed = true };
        for (int i = 0; i <= points; i++)
        {
            // There are points + 1 vertices, evenly spaced from x = -20 to W + 20, so the ridge
            // overruns both canvas edges.
            double x = -20 + (W + 40) * i / points;
            // The sine factor ranges from 0.2 to 1.0 and lays a slow wave over the random peaks,
            // giving heights from 0.2·minH to maxH.
            double h = Rnd(minH, maxH) * (0.6 + 0.4 * Math.Sin(i * 0.9 + 1.0));
            pf.Segments.Add(new LineSegment(new Point(x, baseY - h), true));
        }
        pf.Segments.Add(new LineSegment(new Point(W + 20, H - 202), true));
        var g = new LinearGradientBrush(C(top), C(bottom), 90);
        return new S.Path { Data = new PathGeometry { Figures = { pf } }, Fill = g };
    }

    static void Hills(Canvas c)
    {
        Add(c, Ridge(Horizon, 30, 95, 22, "#5A1C6E", "#2A0E45"), 0, 0);
        Add(c, Ridge(Horizon, 15, 55, 34, "#3A1252", "#1B0A31"), 0, 0);
    }

    static void City(Canvas c)
    {
        // far layer then near layer, facades get lighter when receding into haze
        foreach (var (layer, color, shrink) in new[] { (0, "#1A0B2E", 0.75), (1, "#0D0619", 1.0) })
        {
            double x = -10;
            while (x < W + 10)
            {
                double w = Rnd(16, 46) * shrink;
                // The height factor peaks at 1.6 at x = 560 and falls with distance. It is about
                // 0.94 at x = 0 and 0.87 at x = 1180.
                double distFromCenter = Math.Abs(x - 560) / W;
                double h = (layer == 0 ? Rnd(30, 120) : Rnd(18, 80))
                           * (1.6 - distFromCenter * 1.4) * shrink;
                // taller landmarks, like blocky silhouettes near the middle
                if (layer == 1 && x > 470 && x < 640 && R.NextDouble() < 0.5) h *= 2.2;

                var bldg = new S.Rectangle { Width = w, Height = h, Fill = B(color) };
                // Bases sit 2 px below Horizon, so the ground hides the seam.
                Add(c, bldg, x, Horizon - h + 2);

                if (h > 70 && R.NextDouble() < 0.35) // antenna
                {
                    // The 14 px mast rises from the roof. The beacon's -0.9 offset centres its 3
                    // px dot over the 1.2 px mast.
                    Add(c, new S.Rectangle { Width = 1.2, Height = 14, Fill = B(color) }, x + w / 2, Horizon - h - 12);
                    var beacon = new S.Ellipse { Width = 3, Height = 3, Fill = B("#FF4A5E") };
                    Add(c, beacon, x + w / 2 - 0.9, Horizon - h - 14);
                    Twinkle(beacon, 0.1, 1.0, Rnd(0.8, 1.6), Rnd(0, 2));
                }

                // lit windows - warm and cool, sparser on the far layer
                for (double wy = Horizon - h + 6; wy < H - 214; wy += 6.5)
                    for (double wx = x + 3; wx < x + w - 3; wx += 5.5)
                    {
                        // Windows lie on a 5.5 × 6.5 px grid inset 3 px from the sides. Rows stop
                        // above 486 (H - 214), and each cell lights with probability 0.18 or 0.28.
                        if (R.NextDouble() < (layer == 0 ? 0.18 : 0.28))
                        {
                            var win = new S.Rectangle
                            {
                                Width = 2.2, Height = 3,
                                Fill = B(R.NextDouble() < 0.8 ? "#FFD58A" : "#8FD4FF"),
                                Opacity = Rnd(0.35, 0.95),
                            };
                            Add(c, win, wx, wy);
                            if (R.NextDouble() < 0.06)
                                Twinkle(win, 0.05, 0.95, Rnd(2.0, 7.0), Rnd(0, 6));
                        }
                    }

                // The row continues, with a random 0–6 px gap after each building, until x passes
                // W + 10.
                x += w + Rnd(0, 6);
            }
        }
    }

    static void Ground(Canvas c)
    {
        // the black plain
        var floor = new LinearGradientBrush(C("#1A0730"), C("#05030A"), 90);
        // The ground spans from Horizon to the canvas bottom (492 + 208 = 700).
        Add(c, new S.Rectangle { Width = W, Height = 208, Fill = floor }, 0, Horizon);

        // A separate clipped canvas cuts off grid lines that run past its 208 px height or its
        // side edges.
        var road = new Canvas { Width = W, Height = 208, ClipToBounds = true };
        Add(c, road, 0, Horizon);

        var mag = B("#B04DFF");
        // Radial line i starts 6·i px from vx at the top and ends 150·i px away at the bottom. At
        // i = ±16 the ends fall far outside the canvas and are clipped.
        double vx = 590; // vanishing point of the perspective grid
        // vanishing radial lines fanning out of the road end
        for (int i = -16; i <= 16; i++)
            road.Children.Add(new S.Line { X1 = vx + i * 6, Y1 = 0, X2 = vx + i * 150, Y2 = 208,
                Stroke = mag, StrokeThickness = 1.1, Opacity = 0.55 });

        // horizontal grid bands flowing toward the viewer
        for (int i = 0; i < 10; i++)
        {
            // Ten bands share one 5.5 s cycle, each offset by a further 0.55 s, so they stay
            // evenly spaced in time.
            var band = new S.Line { X1 = 0, X2 = W, Y1 = 0, Y2 = 0, Stroke = mag, StrokeThickness = 1.3 };
            var tr = new TranslateTransform();
            band.RenderTransform = tr;
            road.Children.Add(band);
            var t = TimeSpan.FromSeconds(-5.5 * i / 10);
            // The power-2.4 ease-in keeps bands slow near the horizon and fast at the bottom,
            // imitating perspective. Opacity rises linearly over the same cycle, so bands brighten
            // as they approach.
            tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 208,
                TimeSpan.FromSeconds(5.5))
            {
                RepeatBehavior = RepeatBehavior.Forever, BeginTime = t,
                EasingFunction = new PowerEase { Power = 2.4, EasingMode = EasingMode.EaseIn },
            });
            band.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.05, 0.85,
                TimeSpan.FromSeconds(5.5)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = t });
        }

        // horizon rim glow
        Add(c, new S.Rectangle { Width = W, Height = 2,
            Fill = new LinearGradientBrush(C("#00FF7AC8"), C("#00FF7AC8"), 0)
            {
                GradientStops = { new GradientStop(C("#00FF7AC8"), 0), new GradientStop(C("#FFFF7AC8"), 0.5),
                                  new GradientStop(C("#00FF7AC8"), 1) }
            } }, 0, Horizon - 1);
    }

    /// <summary>One palm frond: a central swept spine with pinnae hanging to one
    /// side of it, not a solid fan.</summary>
    static Geometry Leaf(Point p0, Point p1, Point p2, double width)
    {
        Point At(double t) => new(
            (1 - t) * (1 - t) * p0.X + 2 * (1 - t) * t * p1.X + t * t * p2.X,
            (1 - t) * (1 - t) * p0.Y + 2 * (1 - t) * t * p1.Y + t * t * p2.Y);

        var leftSide = new List<Point>();
        var rightSide = new List<Point>();
        const int steps = 22;
        for (int i = 0; i <= steps; i++)
        {
            double t = i / (double)steps;
            var p = At(t);
            // The tangent is a central difference at ±0.01, clamped at the ends. The 1e-6 keeps
            // the division finite if the points coincide.
            var ahead = At(Math.Min(1, t + 0.01));
            var back = At(Math.Max(0, t - 0.01));
            double tx = ahead.X - back.X, ty = ahead.Y - back.Y;
            double len = Math.Sqrt(tx * tx + ty * ty) + 1e-6;
            double nx = -ty / len, ny = tx / len;
            // Flipping the normal to positive y makes pinnae always hang below the spine,
            // whichever way the frond points.
            if (ny < 0) { nx = -nx; ny = -ny; }

            // fatter toward the middle, tapering at both ends
            double amp = width * Math.Pow(Math.Sin(Math.PI * Math.Min(1, t * 1.15)), 0.8) * (1 - 0.35 * t);
            // alternate long/short pinnae so fronds look natural, not like a sun ray
            double lift = i % 2 == 0 ? 1.0 : 0.3;
            // Amplitude is zero at the base and peaks near t ≈ 0.4. The sine's argument is clamped
            // at π, so amplitude is almost zero from t ≈ 0.87 on and the tip is bare spine. The
            // upper edge keeps a quarter of it. The lower edge takes the full or 0.3 amount and is
            // pushed forward along the tangent by half that, sweeping pinnae toward the tip.
            leftSide.Add(new Point(p.X - nx * amp * 0.25, p.Y - ny * amp * 0.25));
            rightSide.Add(new Point(p.X + nx * amp * lift + (tx / len) * amp * 0.5 * lift,
                                    p.Y + ny * amp * lift + (ty / len) * amp * 0.5 * lift));
        }
        // Reversing one side lets the 46 points trace one outline, out along the upper edge and
        // back along the lower.
        rightSide.Reverse();
        var figure = new PathFigure { StartPoint = leftSide[0], IsClosed = true, IsFilled = true };
        figure.Segments.Add(new PolyLineSegment(leftSide.Skip(1).Concat(rightSide), true));
        var g = new PathGeometry { Figures = { figure } };
        g.Freeze();
        return g;
    }

    static void Palms(Canvas c)
    {
        // Bases at H + 10 hide the trunk feet below the canvas, and later palms paint over earlier
        // ones.
        Palm(c, 1090, H + 10, 420, -60, 1.15);
        Palm(c, 1150, H + 10, 330, -25, 0.95);
        Palm(c, 960, H + 10, 250, 30, 0.75);
        Palm(c, 70, H + 10, 300, 40, 0.85);
    }

    /// <summary>
    /// One dark palm silhouette: a tapering trunk rising height from (x, baseY) with its top
    /// shifted by lean, and a crown of drooping fronds sized by scale.
    /// </summary>
    static void Palm(Canvas c, double x, double baseY, double height, double lean, double scale)
    {
        var dark = B("#0A0414");
        var top = new Point(x + lean, baseY - height);
        // ствол изогнут: у земли почти вертикален, наклон набирает к верхушке
        var mid = new Point(x + lean * 0.2, baseY - height * 0.5);
        double w0 = 9 * scale, w1 = 4 * scale;
        var trunk = new PathFigure { StartPoint = new Point(x - w0, baseY), IsClosed = true };
        trunk.Segments.Add(new QuadraticBezierSegment(new Point(mid.X - (w0 + w1) / 2, mid.Y), new Point(top.X - w1, top.Y), true));
        trunk.Segments.Add(new LineSegment(new Point(top.X + w1, top.Y), true));
        trunk.Segments.Add(new QuadraticBezierSegment(new Point(mid.X + (w0 + w1) / 2, mid.Y), new Point(x + w0, baseY), true));
        Add(c, new S.Path { Data = new PathGeometry { Figures = { trunk } }, Fill = dark });

        // крона: листья веером от чуть ниже горизонта слева до того же справа, концы свисают
        const int fronds = 9;
        for (int i = 0; i < fronds; i++)
        {
            // Angles step from 0.25 rad down to about -3.39 rad, with ±0.1 jitter. Because y
            // points down, negative angles aim upward.
            double a = 0.25 - (Math.PI + 0.5) * i / (fronds - 1) + Rnd(-0.1, 0.1);
            double len = Rnd(110, 150) * scale;
            double dx = Math.Cos(a) * len, dy = Math.Sin(a) * len;
            // Lifting the control point by 0.15·len and dropping the tip by 0.35·len makes each
            // frond arc up and then droop.
            var bend = new Point(top.X + dx * 0.55, top.Y + dy * 0.55 - len * 0.15);
            var tip = new Point(top.X + dx, top.Y + dy + len * 0.35);
            Add(c, new S.Path { Data = Leaf(top, bend, tip, Rnd(14, 20) * scale), Fill = dark });
        }
    }

    static void Haze(Canvas c)
    {
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        g.GradientStops.Add(new GradientStop(C("#00FF6FA8"), 0));
        g.GradientStops.Add(new GradientStop(C("#40FF6FA8"), 0.5));
        g.GradientStops.Add(new GradientStop(C("#00FF6FA8"), 1));
        // The band spans 456–516 and peaks at 486, just above Horizon. Since it is added last, it
        // tints the palms too.
        Add(c, new S.Rectangle { Width = W, Height = 60, Fill = g }, 0, H - 244);
    }
}
