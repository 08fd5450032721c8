using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Health;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.Controls;

/// Draws the map by hand: one drawing per LAYER, pan/zoom as a transform, and the
/// picture cached on screen — which is what keeps a hundred devices smooth.
public sealed class MapCanvas : FrameworkElement
{
    /// <summary>
    /// Changing the workspace moves the event subscriptions to the new one, clears the label cache
    /// and refits the view.
    /// </summary>
    public static readonly DependencyProperty WorkspaceProperty =
        DependencyProperty.Register(nameof(Workspace), typeof(LayoutWorkspace), typeof(MapCanvas),
            new PropertyMetadata(null, OnWorkspaceChanged));

    public LayoutWorkspace? Workspace
    {
        get => (LayoutWorkspace?)GetValue(WorkspaceProperty);
        set => SetValue(WorkspaceProperty, value);
    }

    /// Outlines and selection marks by tier — matches the map in the manual.
    public static Color ColorFor(Tier t) => TierColors[t];

    /// <summary>
    /// Every Tier value needs an entry. ColorFor, TierBrushes and MiniDots index this table and
    /// would throw for a missing tier.
    /// </summary>
    private static readonly Dictionary<Tier, Color> TierColors = new()
    {
        [Tier.Edge] = Color.FromRgb(0xF4, 0x72, 0xB6),
        [Tier.Core] = Color.FromRgb(0x2D, 0xD4, 0xBF),
        [Tier.Distribution] = Color.FromRgb(0x60, 0xA5, 0xFA),
        [Tier.Access] = Color.FromRgb(0xA7, 0x8B, 0xFA),
        [Tier.Endpoint] = Color.FromRgb(0x94, 0xA3, 0xB8),
    };
    public static readonly Color ParentColor = Color.FromRgb(0xFB, 0xBF, 0x24);
    public static readonly Color ChildColor = Color.FromRgb(0x38, 0xBD, 0xF8);

    private static readonly Typeface LabelFace = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);
    /// Labels are 12 units tall and are left out once they would be smaller than
    /// 4.5px on screen.
    private const double FontSize = 12;
    /// <summary>
    /// Labels are drawn only while FontSize × zoom ≥ 4.5, i.e. at zoom 0.375 or more. At the
    /// initial 0.6 that is 7.2px.
    /// </summary>
    private const double MinReadableText = 4.5;
    private static readonly Brush LabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF7)));
    private static readonly Brush DangerBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)));
    private static readonly Brush DecorationBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x7C, 0x8B, 0xA6)));
    /// <summary>
    /// Fill is the tier colour at alpha 0x33 (about 20%); stroke is the full colour.
    /// </summary>
    private static readonly Dictionary<Tier, (Brush fill, Brush stroke)> TierBrushes =
        TierColors.ToDictionary(kv => kv.Key, kv => (
            (Brush)Frozen(new SolidColorBrush(Color.FromArgb(0x33, kv.Value.R, kv.Value.G, kv.Value.B))),
            (Brush)Frozen(new SolidColorBrush(kv.Value))));

    /// One icon per tier, health and weight — a rounded box with the tier's colour
    /// as its stroke and the health as its fill. Drawn once; every node that needs
    /// one shares it.
    private static readonly Dictionary<(Tier, DeviceHealth, bool), ImageSource> Icons = new();
    /// <summary>
    /// The icon box is 36 units inside a 64-unit image. Bake scales by 2.5, so the image is a 160px
    /// bitmap (64 × 2.5).
    /// </summary>
    private const double IconDraw = 36, IconCorner = 8, DotRadius = 5, IconImage = 64;

    /// One halo per health that has one — warning and outage.
    private static readonly Dictionary<DeviceHealth, ImageSource> Halos = new();
    private static readonly Color Amber = Color.FromRgb(0xFB, 0xBF, 0x24);
    private static readonly Color AmberDeep = Color.FromRgb(0xD9, 0x77, 0x06);
    private static readonly Color Red = Color.FromRgb(0xF8, 0x71, 0x71);
    private static readonly Color RedDeep = Color.FromRgb(0xB9, 0x1C, 0x1C);

    /// The outage ring pulses a few times and then holds, so a row full of
    /// outages does not keep the screen busy. A new outage starts the pulse again.
    private System.Windows.Media.Animation.AnimationClock? _pulseClock;
    /// <summary>
    /// Ids of the down devices the current pulse clock was started for.
    /// </summary>
    private HashSet<int> _pulsed = new();

    /// <summary>
    /// Only Down and Alert have a halo. Each is baked once and cached: a disc of radius 32 centred
    /// at (32, 32), which fills the 64-unit image.
    /// </summary>
    private static ImageSource? HaloFor(DeviceHealth health)
    {
        if (health is not (DeviceHealth.Down or DeviceHealth.Alert)) return null;
        if (Halos.TryGetValue(health, out var cached)) return cached;
        Color ring = health == DeviceHealth.Down ? Red : Amber;
        return Halos[health] = Bake(dc =>
            dc.DrawEllipse(Glow(ring, 176), null, new Point(32, 32), 32, 32));
    }

    /// <summary>
    /// Cached per (tier, health, bold), so the number of bitmaps is bounded by those combinations,
    /// not by the number of nodes.
    /// </summary>
    private static ImageSource IconFor(Tier tier, DeviceHealth health, bool bold)
    {
        if (Icons.TryGetValue((tier, health, bold), out var cached)) return cached;
        var tierColor = TierColors[tier];
        var (tierFill, _) = TierBrushes[tier];

        Brush fill = health switch
        {
            DeviceHealth.Alert => new RadialGradientBrush(Color.FromRgb(0xFD, 0xE6, 0x8A), AmberDeep)
                { GradientOrigin = new Point(0.35, 0.3) },
            DeviceHealth.Down => new RadialGradientBrush(Color.FromRgb(0xFC, 0xA5, 0xA5), RedDeep)
                { GradientOrigin = new Point(0.35, 0.3) },
            DeviceHealth.Unknown => new LinearGradientBrush(Color.FromRgb(0x23, 0x2B, 0x3A),
                Color.FromRgb(0x05, 0x08, 0x0F), 90),
            _ => tierFill,
        };
        Brush dot = health switch
        {
            DeviceHealth.Alert => new SolidColorBrush(Color.FromRgb(0x45, 0x1A, 0x03)),
            DeviceHealth.Down => new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xF2)),
            DeviceHealth.Unknown => new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            _ => TierBrushes[tier].stroke,
        };

        // drawn once, then the shared image is scaled for every zoom
        const double cx = 32;
        // The 36-unit box centred in the 64-unit image: Rect(14, 14, 36, 36).
        var box = new Rect(cx - IconDraw / 2, cx - IconDraw / 2, IconDraw, IconDraw);
        return Icons[(tier, health, bold)] = Bake(m =>
        {
            m.DrawRoundedRectangle(fill, null, box, IconCorner, IconCorner);
            var hl = new LinearGradientBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF),
                Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 90);
            // A soft white sheen over the top half of the box.
            m.DrawRoundedRectangle(hl, null, new Rect(box.X + 2, box.Y + 2, box.Width - 4, box.Height / 2),
                6, 6);
            // The dark stroke is drawn first and wider than the tier stroke on top of it, leaving
            // a dark edge on both sides (4.6 under 3, or 3.8 under 2.4).
            m.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(0x90, 0, 0, 0)),
                bold ? 4.6 : 3.8), box, IconCorner, IconCorner);
            m.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(tierColor), bold ? 3 : 2.4),
                box, IconCorner, IconCorner);
            m.DrawEllipse(dot, null, new Point(cx, cx), DotRadius, DotRadius);
            if (health == DeviceHealth.Unknown)
                m.DrawEllipse(null, new Pen(dot, 1.2) { DashStyle = DashStyles.Dash },
                    new Point(cx, cx), 9, 9);   // the "no answer" ring
        });
    }

    #region pens and brushes

    /// <summary>
    /// A full set of pens for one zoom. It is rebuilt whenever the zoom it was made for changes.
    /// </summary>
    private sealed class Pens
    {
        public readonly Pen Link, LinkHalo, LinkFocus, LinkFocusHalo, DrawingLink, Collision, Decoration,
            Selected, ParentRing, ChildRing, ParentLine, ChildLine;
        public readonly Pen Ospf, Bgp, Eigrp, OtherRouting, RoutingDown, RoutingUnknown, FadedLink, DownLink;
        public readonly Pen LoopGlow, LoopRing;

        public Pens(double zoom)
        {
            Link = P(Color.FromRgb(0x4A, 0x62, 0x8E), 1.5, zoom);          // the link under the labels
            LinkHalo = P(Color.FromArgb(0xB0, 0x0B, 0x14, 0x24), 4.2, zoom); // separate from a link it crosses
            LinkFocus = P(Color.FromRgb(0x2D, 0xD4, 0xBF), 2.4, zoom);       // hover: this node's links
            LinkFocusHalo = P(Color.FromArgb(0x60, 0x2D, 0xD4, 0xBF), 7, zoom);
            DrawingLink = P(Color.FromRgb(0xC0, 0x84, 0xFC), 1.6, zoom, DashStyles.Dash);
            Collision = P(Color.FromRgb(0xF8, 0x71, 0x71), 1.6, zoom, DashStyles.Dash);
            Decoration = P(Color.FromRgb(0x5B, 0x6B, 0x88), 1, zoom, DashStyles.Dot);
            Selected = P(Color.FromRgb(0xF5, 0xF7, 0xFB), 2, zoom);
            ParentRing = P(ParentColor, 2, zoom);
            ChildRing = P(ChildColor, 2, zoom);
            ParentLine = P(ParentColor, 2.2, zoom, DashStyles.Dash);
            ChildLine = P(ChildColor, 2.2, zoom, DashStyles.Dash);
            Ospf = P(Color.FromRgb(0x2D, 0xD4, 0xBF), 2.4, zoom);    // teal
            Bgp = P(Color.FromRgb(0xA7, 0x8B, 0xFA), 2.4, zoom);    // violet — the fabric underlay
            Eigrp = P(Color.FromRgb(0x60, 0xA5, 0xFA), 2.4, zoom);  // blue
            OtherRouting = P(Color.FromRgb(0xFB, 0xBF, 0x24), 2.4, zoom);
            RoutingDown = P(Color.FromRgb(0xF8, 0x71, 0x71), 2.6, zoom, DashStyles.Dash);
            RoutingUnknown = P(Color.FromRgb(0x94, 0xA3, 0xB8), 2, zoom, DashStyles.Dot);
            FadedLink = P(Color.FromArgb(0x40, 0x3B, 0x4F, 0x75), 1.2, zoom);
            DownLink = P(Color.FromRgb(0xF8, 0x71, 0x71), 1.8, zoom, DashStyles.Dash);
            LoopGlow = P(Color.FromArgb(0x90, 0xFB, 0x92, 0x3C), 9, zoom);
            LoopRing = P(Color.FromRgb(0xFB, 0x92, 0x3C), 2.6, zoom, DashStyles.Dash);
        }

        /// Routing lines are coloured by protocol; a down session is dashed red, an
        /// unknown one dotted grey.
        public Pen Routing(string protocol, bool? up) =>
            up == false ? RoutingDown :
            up == null ? RoutingUnknown :
            protocol switch { "OSPF" or "OSPFv3" => Ospf, "BGP" => Bgp, "EIGRP" => Eigrp, _ => OtherRouting };

        /// Widths are in screen pixels: divided by the zoom, so a line looks the same
        /// at any zoom.
        private static Pen P(Color c, double px, double zoom, DashStyle? dash = null)
        {
            // Example: 1.5px at zoom 0.6 gives a 2.5-unit pen, which the view transform scales
            // back to 1.5px.
            var pen = new Pen(new SolidColorBrush(c), px / zoom) { DashStyle = dash ?? DashStyles.Solid,
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            return Frozen(pen);
        }
    }

    private Pens PensFor(double zoom)
    {
        // Keeps only the set for the zoom the scene was last drawn at. The NaN start never
        // compares equal, so the first call always builds one.
        if (_pens is null || _sceneZoom != zoom) _pens = new Pens(zoom);
        return _pens;
    }

    private Pens? _pens;
    private double _sceneZoom = double.NaN;

    /// Only a thing touching the node being dragged is drawn over, and only the
    /// dragged nodes are copied apart — so dragging stays cheap on a large map.
    private readonly HashSet<CanvasNode> _moving = new();

    /// <summary>
    /// A dimmed node, ring and all, is drawn at 16% opacity.
    /// </summary>
    private const double DimmedOpacity = 0.16;

    /// <summary>
    /// Static, so the timings add up across every canvas.
    /// </summary>
    private static double _renderTotal, _renderMax;
    private static int _frames;

    /// <summary>
    /// A frozen freezable is read-only and can be shared by every drawing. The same instance is
    /// returned.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// Icons are drawn at 64px for a 36px box — enough headroom to zoom in and out.
    private static ImageSource Bake(Action<DrawingContext> draw)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // 2.5 × the 64-unit drawing area fills the 160px bitmap.
            dc.PushTransform(new ScaleTransform(2.5, 2.5));
            draw(dc);
        }
        var bmp = new RenderTargetBitmap(160, 160, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        return Frozen(bmp);
    }

    /// A soft disc for the outage rings.
    private static RadialGradientBrush Glow(Color c, byte alpha)
    {
        var stops = new GradientStopCollection();
        // Full alpha out to 35% of the radius, then fading to transparent at the edge.
        stops.Add(new GradientStop(Color.FromArgb(alpha, c.R, c.G, c.B), 0.35));
        stops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        return new RadialGradientBrush(stops);      // the ring is drawn a little bigger than the icon
    }

    /// The outage loop: four slow pulses, then it holds at full strength.
    private static AnimationClock CreatePulse()
    {
        // Each round trip (1 → 0.25 → 1) takes 2.2s, so four repeats last about 8.8s. HoldEnd then
        // keeps the final value, 1.
        var opacity = new DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(1.1))
        {
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(4),
            FillBehavior = FillBehavior.HoldEnd,
        };
        opacity.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
        Timeline.SetDesiredFrameRate(opacity, 20);  // a soft sine does not need more
        return opacity.CreateClock();
    }
    #endregion

    #region layers
    /// <summary>
    /// The order in _layers is the draw order: grid at the bottom, overview at the top.
    /// </summary>
    private readonly DrawingVisual _grid = new();                 // screen space, tiled
    private readonly DrawingVisual _halos = new();                // outage rings, under the lines
    private readonly DrawingVisual _scene = new();                // the saved map
    private readonly DrawingVisual _focus = new();                 // hover emphasis, above the lines
    private readonly DrawingVisual _drag = new();                 // while dragging, above all
    private readonly DrawingVisual _pulse = new();               // the live move, never cached
    private readonly DrawingVisual _watermark = new();          // the free mark, export and screen
    private readonly DrawingVisual _mini = new();              // the overview's body
    private readonly DrawingVisual _miniView = new();         // only this one moves while panning
    private readonly VisualCollection _layers;

    // ---- overview ----
    private const double MiniW = 200, MiniH = 130, MiniMargin = 12;
    private static readonly Brush MiniBack = Frozen(new SolidColorBrush(Color.FromArgb(0xD8, 11, 20, 36)));
    private static readonly Pen MiniBorder = Frozen(new Pen(
        new SolidColorBrush(Color.FromArgb(0x60, 0x8F, 0xA3, 0xC4)), 1));
    private static readonly Pen MiniViewPen = Frozen(new Pen(new SolidColorBrush(
        Color.FromRgb(0x2D, 0xD4, 0xBF)), 1.5));
    private static readonly Brush MiniViewFill = Frozen(new SolidColorBrush(
        Color.FromArgb(0x26, 0x2D, 0xD4, 0xBF)));
    private static readonly System.Collections.Generic.Dictionary<Tier, Brush> MiniDots =
        TierColors.ToDictionary(kv => kv.Key, kv => (Brush)Frozen(new SolidColorBrush(kv.Value)));
    private static readonly Brush MiniDown = Frozen(new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)));
    private static readonly Brush MiniAlert = Frozen(new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)));

    private Rect _miniRect;             // where it is drawn, in the view's own pixels
    private Rect _miniBounds;           // the map it describes, in map units
    private double _miniScale;
    private bool _miniDragging;

    /// <summary>
    /// The inverse of the node placement in RenderMiniMap: overview pixels back to map units.
    /// </summary>
    private Point MiniToMap(Point screen) =>
        new(_miniBounds.Left + (screen.X - _miniRect.Left) / _miniScale,
            _miniBounds.Top + (screen.Y - _miniRect.Top) / _miniScale);

    private void RenderMiniMap()
    {
        using var dc = _mini.RenderOpen();
        _miniRect = Rect.Empty;
        var ws = Workspace;
        // No overview with fewer than two nodes or a window under 500×286. Returning still clears
        // the layer and the view rectangle.
        if (ws is null || ws.Nodes is not { Count: > 1 } || ActualWidth < 500 || ActualHeight < 286)
        { RenderMiniView(); return; }   // on a small window the map fills the screen anyway

        // the map's extent, plus a margin
        int x0 = ws.Nodes.Min(n => n.X) - 64, x1 = ws.Nodes.Max(n => n.X) + 64;
        int y0 = ws.Nodes.Min(n => n.Y) - 64, y1 = ws.Nodes.Max(n => n.Y) + 64;
        _miniBounds = new Rect(x0, y0, x1 - x0, y1 - y0);
        // Fits the map into the 188×118 inner area. Example: a 2000×1000 map gives min(188/2000,
        // 118/1000) = 0.094.
        _miniScale = Math.Min((MiniW - 12) / _miniBounds.Width, (MiniH - 12) / _miniBounds.Height);
        double w = _miniBounds.Width * _miniScale + 12, h = _miniBounds.Height * _miniScale + 12;

        // Anchored at the bottom left, MiniMargin from the edges. The inner rect sits 6px inside
        // the drawn box.
        _miniRect = new Rect(MiniMargin + 6, ActualHeight - MiniMargin - h + 6, w - 12, h - 12);
        // If every node is already in view, the rect is emptied. The click test in
        // OnMouseLeftButtonDown then lets clicks fall through to the map.
        if (!MapExceedsView())
        {
            _miniRect = Rect.Empty;     // empty layers still take their place; the mini map is simply not shown
            RenderMiniView();
            return;
        }

        dc.DrawRoundedRectangle(MiniBack, MiniBorder,
            new Rect(_miniRect.Left - 6, _miniRect.Top - 6, w, h), 8, 8);
        foreach (var n in ws.Nodes)
        {
            // Hidden and dimmed nodes are left out of the overview.
            if (ws.IsHidden(n) || ws.IsDimmed(n)) continue;
            double x = _miniRect.Left + (n.X - _miniBounds.Left) * _miniScale;
            double y = _miniRect.Top + (n.Y - _miniBounds.Top) * _miniScale;
            Brush dot = ws.HealthOf(n) switch
            {
                DeviceHealth.Down => MiniDown,
                DeviceHealth.Alert => MiniAlert,
                _ => MiniDots[n.Tier],
            };
            // a few units wide, so a map of hundreds stays readable at this size
            dc.DrawRectangle(dot, null, new Rect(x - 1.5, y - 1.5, 3, 3));
        }
        RenderMiniView();
    }

    /// The view rectangle — a separate layer, because this redraws on every pan and
    /// every zoom while the rest of the overview only changes when the map does.
    private void RenderMiniView()
    {
        using var dc = _miniView.RenderOpen();
        // Returning with nothing drawn still closes the context, which clears the layer.
        if (_miniRect.IsEmpty || ActualWidth <= 0) return;
        var tl = ToMap(new Point(0, 0));
        var br = ToMap(new Point(ActualWidth, ActualHeight));
        var view = new Rect(
            _miniRect.Left + (tl.X - _miniBounds.Left) * _miniScale,
            _miniRect.Top + (tl.Y - _miniBounds.Top) * _miniScale,
            (br.X - tl.X) * _miniScale, (br.Y - tl.Y) * _miniScale);
        // The view rectangle can reach past the map's extent, so it is clipped to the overview box
        // including its padding.
        view.Intersect(new Rect(_miniRect.Left - 6, _miniRect.Top - 6,
            _miniRect.Width + 12, _miniRect.Height + 12));
        if (!view.IsEmpty)
            dc.DrawRoundedRectangle(MiniViewFill, MiniViewPen, view, 2, 2);
    }

    /// Only when the picture is bigger than the window does someone need a guide —
    /// on a fitting map the overview is duplicated work.
    private bool MapExceedsView()
    {
        var ws = Workspace;
        if (ws is null || ActualWidth <= 0) return false;
        var tl = ToMap(new Point(0, 0));
        var br = ToMap(new Point(ActualWidth, ActualHeight));
        // Only node centres are tested. A label sticking out past an edge does not count.
        return ws.Nodes.Any(n => n.X < tl.X || n.X > br.X || n.Y < tl.Y || n.Y > br.Y);
    }

    private void JumpTo(Point mapPoint)
    {
        // Puts mapPoint at the window centre at the current zoom.
        _offset = new Vector(ActualWidth / 2 - mapPoint.X * _zoom, ActualHeight / 2 - mapPoint.Y * _zoom);
        _userAdjusted = true;
        ApplyView();
    }

    /// The free-use mark is drawn whenever exports are not licensed — screenshots too,
    /// because a screenshot is one Win+Shift+S away from an exported map.
    private void OnFreeUseChanged() =>
        Dispatcher.BeginInvoke((Action)RenderWatermark);

    private void RenderWatermark()
    {
        using var dc = _watermark.RenderOpen();
        // When exports are allowed, or before the canvas has a size, the layer is left empty.
        if (FreeUse.ExportsAllowed || ActualWidth <= 0) return;

        // tiled over the whole view, above the map
        var text = new FormattedText("Ixvitor Free  ·  not licensed for this server",
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LabelFace, 15,
            WatermarkBrush, _pixelsPerDip);
        const double spacingX = 420, spacingY = 170;
        // One extra row and column past each edge, starting at col -1. Odd rows shift half a
        // spacing. Together these keep the rotated text covering the corners.
        for (int row = 0; row * spacingY < ActualHeight + spacingY; row++)
            for (int col = -1; col * spacingX < ActualWidth + spacingX; col++)
            {
                double cx = col * spacingX + (row % 2) * spacingX / 2, cy = row * spacingY + 40;
                dc.PushTransform(new RotateTransform(-18, cx, cy));
                dc.DrawText(text, new Point(cx, cy));
                dc.Pop();
            }
    }

    private static readonly Brush WatermarkBrush = Frozen(new SolidColorBrush(
        Color.FromArgb(0x1C, 0xE6, 0xED, 0xF7)));
    #endregion

    /// The navigation bar sits over the top of the view, so a fitted map must not
    /// put its topmost device under it. Zero keeps the old "flush against the top".
    private double _topInset;
    public double TopInset
    {
        get => _topInset;
        // Changes under half a pixel are ignored. A new inset refits only if the user has not
        // panned or zoomed.
        set { if (Math.Abs(_topInset - value) < 0.5) return; _topInset = value; if (!_userAdjusted) Fit(); }
    }

    public MapCanvas()
    {
        Focusable = true;                       // needed for the context menu's key bindings
        ClipToBounds = true;
        // The map layers share the view transform. The grid, watermark and overview stay in screen
        // pixels.
        _halos.Transform = _view;
        _scene.Transform = _view;
        _focus.Transform = _view;
        _drag.Transform = _view;
        _pulse.Transform = _view;
        _layers = new VisualCollection(this) { _grid, _halos, _scene, _focus, _drag, _pulse, _watermark, _mini, _miniView };

        // A 32-unit tile with a transparent background, which keeps the tile its full size, and a
        // 1.5-unit dot in its corner.
        var dot = new GeometryDrawing(Frozen(new SolidColorBrush(Color.FromArgb(0x30, 0x8F, 0xA3, 0xC4))),
            null, new RectangleGeometry(new Rect(0, 0, 1.5, 1.5)));
        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 32, 32))));
        tile.Children.Add(dot);
        _gridBrush = new DrawingBrush(tile) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };

        // One-shot: it stops itself and redraws the scene once.
        _settle.Tick += (_, _) => { _settle.Stop(); RenderScene(); };

        Loaded += (_, _) =>
        {
            // DPI is read once loaded. Text formatted before this uses 1.
            _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FreeUse.Changed += OnFreeUseChanged;
            RenderWatermark();
        };
        // Unsubscribing lets FreeUse stop calling this canvas while it is out of the tree. Loaded
        // subscribes again if it returns.
        Unloaded += (_, _) => FreeUse.Changed -= OnFreeUseChanged;

        SizeChanged += (_, e) =>
        {
            // The first real size, or a view never moved by the user, refits. Otherwise the
            // framing stays and only the overview moves with the bottom edge.
            if (e.PreviousSize.Width == 0 || !_userAdjusted) Fit();  // a resized window keeps your framing
            else RenderMiniMap();                                   // the overview sits by the bottom edge
            RenderGrid();
            RenderWatermark();
        };
    }

    protected override int VisualChildrenCount => _layers.Count;
    protected override Visual GetVisualChild(int index) => _layers[index];

    /// WPF hit-tests by bounding box, so without this the empty middle of the
    /// canvas would not respond — and the pan/box-select code would never run.
    protected override void OnRender(DrawingContext dc) =>
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

    /// <summary>
    /// Down devices found while drawing the scene, refilled by DrawNode on every RenderScene and
    /// read by RenderHalos.
    /// </summary>
    private readonly List<(int id, Point at)> _pulsing = new();
    private readonly MatrixTransform _view = new();
    /// <summary>
    /// Keyed by label and brush reference, and only cleared when the workspace changes.
    /// </summary>
    private readonly Dictionary<(string, Brush), FormattedText> _text = new();
    private readonly DrawingBrush _gridBrush;
    /// <summary>
    /// Fires 140ms after the last wheel tick, because each tick restarts it.
    /// </summary>
    private readonly DispatcherTimer _settle = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(140) };
    private double _pixelsPerDip = 1;

    private Vector _offset;
    private double _zoom = 0.6;
    private bool _userAdjusted = false;

    private static void OnWorkspaceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (MapCanvas)d;
        if (e.OldValue is LayoutWorkspace old)
        {
            // Unhooked from the old workspace before hooking the new one, so the old one no longer
            // drives this canvas.
            old.Changed -= canvas.OnWorkspaceContentChanged;
            old.FitRequested -= canvas.Fit;
            old.FocusRequested -= canvas.CenterOn;
            old.FitNodesRequested -= canvas.FitTo;
        }
        if (e.NewValue is LayoutWorkspace w)
        {
            w.Changed += canvas.OnWorkspaceContentChanged;
            w.FitRequested += canvas.Fit;
            w.FocusRequested += canvas.CenterOn;
            w.FitNodesRequested += canvas.FitTo;
        }
        canvas._text.Clear();
        canvas.Fit();
    }

    private void OnWorkspaceContentChanged()
    {
        // While nodes are being carried, the scene is not redrawn; the drag layer draws them.
        if (_moving.Count > 0) return;          // the drag layer owns the picture then
        RenderScene();
    }

    #region coordinate mapping
    /// <summary>
    /// Inverse of the view matrix: screen = map × zoom + offset.
    /// </summary>
    private Point ToMap(Point p) => new((p.X - _offset.X) / _zoom, (p.Y - _offset.Y) / _zoom);

    private void ApplyView()
    {
        RenderMiniView();
        _view.Matrix = new Matrix(_zoom, 0, 0, _zoom, _offset.X, _offset.Y);
        // the grid stays in screen space: the tile is resized instead of the content
        double tileSize = 32 * _zoom;
        // The tile origin follows the pan modulo the tile size. Example: offset 100 at zoom 1
        // gives a 32px tile starting at 4.
        _gridBrush.Viewport = new Rect(_offset.X % tileSize, _offset.Y % tileSize, tileSize, tileSize);
        // Below a 10px tile (zoom under 0.3125) the dots are turned off.
        _gridBrush.Opacity = tileSize >= 10 ? 1 : 0;   // too small to be useful — and faster off
    }

    public void Fit() => FitTo(Workspace?.Nodes);

    /// Puts the given nodes in view — used by Find, which should show all of a link
    /// rather than half of it under the devices listing.
    public void FitTo(IReadOnlyCollection<CanvasNode>? nodes)
    {
        if (ActualWidth > 0 && nodes is { Count: > 0 })
        {
            // Horizontal extent includes half of each label's footprint plus 48. Vertically it
            // allows 80 above and 96 below for the labels.
            double minX = nodes.Min(n => n.X - LabelMetrics.FootprintWidth(n.Label) / 2) - 48;
            double maxX = nodes.Max(n => n.X + LabelMetrics.FootprintWidth(n.Label) / 2) + 48;
            int minY = nodes.Min(n => n.Y) - 80, maxY = nodes.Max(n => n.Y) + 96;
            // Never less than 80, so a large inset cannot make the fit divide by zero or flip the
            // map.
            double usableH = Math.Max(ActualHeight - _topInset, 80);
            // Clamped to 0.05–2.0, tighter than the wheel's 3.0. Example: 1200px for 2400 units
            // gives 0.5.
            _zoom = Math.Clamp(Math.Min(ActualWidth / (maxX - minX), usableH / (maxY - minY)), 0.05, 2.0);
            // Centred horizontally, and vertically within the area below the inset.
            _offset = new Vector(ActualWidth / 2 - (minX + maxX) / 2 * _zoom,
                _topInset + usableH / 2 - (minY + maxY) / 2 * _zoom);
        }
        // Reset even when there was nothing to fit, so later resizes and inset changes refit
        // again.
        _userAdjusted = false;
        ApplyView();
        RenderScene();
    }

    /// Glides the view onto a device — used by quick search, where the whole point
    /// is landing on the thing you asked for. A glide rather than a jump keeps the
    /// sense of where things are; it then pulses once so the eye finds it.
    public void CenterOn(CanvasNode node)
    {
        if (ActualWidth <= 0) return;
        // zoom in to where the device reads properly — the current zoom may be far below it
        double needed = LabelMetrics.FootprintWidth(node.Label) + 64;
        // A zoom where the device's footprint fills a quarter of the width and 140 units a quarter
        // of the height, clamped to 0.9–2.0. Example: 1600×900 with a 136-unit footprint gives
        // min(2.94, 1.61) = 1.61.
        double targetZoom = Math.Clamp(Math.Min(ActualWidth * 0.25 / needed, ActualHeight * 0.25 / 140), 0.9, 2.0);
        double fromZoom = _zoom;
        var fromOffset = _offset;

        _userAdjusted = true;
        // A glide already running is unhooked, so two cannot fight over the view.
        if (_glide is not null) CompositionTarget.Rendering -= _glide;
        var started = DateTime.UtcNow;

        // Centres a point 20 units below the device, so icon and label sit mid-window.
        Vector OffsetAt(double z) => new(ActualWidth / 2 - node.X * z, ActualHeight / 2 - (node.Y + 20) * z);

        _glide = (_, _) =>
        {
            // The glide lasts 320ms.
            double t = Math.Min(1, (DateTime.UtcNow - started).TotalMilliseconds / 320);
            double e = 1 - Math.Pow(1 - t, 3);  // cubic ease-out
            // Zoom moves geometrically, so every frame scales by the same ratio. Halfway from 0.5
            // to 2 is 1.0.
            _zoom = fromZoom * Math.Pow(targetZoom / fromZoom, e);
            var end = OffsetAt(_zoom);
            // The target offset is recomputed for the current zoom, so the device stays on course
            // while the zoom changes.
            _offset = fromOffset + (end - fromOffset) * e;
            if (t >= 1) _offset = end;
            ApplyView();
            if (t >= 1)
            {
                // Unhooked as soon as it ends. The scene is drawn once at the final zoom, then the
                // device pulses.
                CompositionTarget.Rendering -= _glide; _glide = null;
                RenderScene();
                Pulse(node);
            }
        };
        CompositionTarget.Rendering += _glide;
    }

    private void Pulse(CanvasNode node)
    {
        const double size = 34;
        var accent = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF));
        var scale = new ScaleTransform(1, 1, node.X, node.Y);
        using (var dc = _pulse.RenderOpen())
        {
            dc.PushTransform(scale);
            // A 3px ring on screen at the current zoom.
            dc.DrawEllipse(null, new Pen(accent, 3 / _zoom), new Point(node.X, node.Y), size, size);
            dc.Pop();
        }
        // The ring grows from 0.7 to 1.9 around the device centre while fading, twice, 650ms each.
        var grow = new DoubleAnimation(0.7, 1.9, new Duration(TimeSpan.FromMilliseconds(650)))
        { RepeatBehavior = new RepeatBehavior(2) };
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(650)))
        { RepeatBehavior = new RepeatBehavior(2) };
        // When the fade finishes, the pulse layer is emptied.
        fade.Completed += (_, _) => { using var _ = _pulse.RenderOpen(); };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        accent.BeginAnimation(Brush.OpacityProperty, fade);   // animates the brush itself, so it stays unfrozen
    }
    #endregion

    #region render
    private void RenderGrid()
    {
        using var dc = _grid.RenderOpen();
        dc.DrawRectangle(_gridBrush, null, new Rect(RenderSize));
    }

    private FormattedText Text(string label, Brush brush)
    {
        if (_text.TryGetValue((label, brush), out var cached)) return cached;      // station names repeat a lot
        return _text[(label, brush)] = new FormattedText(label, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, LabelFace, FontSize, brush, _pixelsPerDip);
    }

    private void RenderScene()
    {
        using var _ = Perf.Measure(Perf.Drawing);
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        var pens = PensFor(_zoom);
        // The zoom the scene was drawn at. The drag and focus layers use it, so their pens match
        // the scene until the next render.
        _sceneZoom = _zoom;
        using var dc = _scene.RenderOpen();

        _pulsing.Clear();
        var ws = Workspace;
        if (ws is not null)
            DrawScene(dc, ws, pens, FontSize * _zoom >= MinReadableText, forExport: false, pulseLayer: true);
        // Must follow DrawScene, which fills _pulsing.
        RenderHalos();
        RenderMiniMap();
        Record(System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    /// Outage rings on their own layer, under the lines, so the pulse does not
    /// repaint the map. One clock drives them all; it starts again only when a
    /// device goes down that was not pulsing before.
    private void RenderHalos()
    {
        using var dc = _halos.RenderOpen();
        // With no down devices the remembered set is cleared, so the next outage starts a fresh
        // pulse.
        if (_pulsing.Count == 0 || HaloFor(DeviceHealth.Down) is not { } halo)
        {
            _pulsed.Clear();
            return;
        }
        var ids = _pulsing.Select(p => p.id).ToHashSet();
        // A new clock only when some down device was not pulsing before. A shrinking set keeps the
        // current clock.
        if (_pulseClock is null || !ids.IsSubsetOf(_pulsed)) _pulseClock = CreatePulse();
        _pulsed = ids;
        dc.PushOpacity(1, _pulseClock);
        foreach (var (_, at) in _pulsing)
            dc.DrawImage(halo, new Rect(at.X - IconImage / 2, at.Y - IconImage / 2, IconImage, IconImage));
        dc.Pop();
    }

    /// Like RenderScene, but painted offscreen at the given scale for documentation.
    public BitmapSource? Snapshot(string caption, double scale = 2.0)
    {
        var ws = Workspace;
        // Null when there are no nodes.
        if (ws is not { Nodes.Count: > 0 }) return null;

        var boxes = ws.SiteBoxesNow();
        // Site boxes widen the extent. MaxValue and MinValue make an empty box list leave it
        // unchanged.
        double left = Math.Min(ws.Nodes.Min(n => n.X - LabelMetrics.FootprintWidth(n.Label) / 2), boxes.Count > 0 ? boxes.Min(b => b.Bounds.Left) : double.MaxValue) - 48;
        double right = Math.Max(ws.Nodes.Max(n => n.X + LabelMetrics.FootprintWidth(n.Label) / 2), boxes.Count > 0 ? boxes.Max(b => b.Bounds.Right) : double.MinValue) + 48;
        double top = Math.Min(ws.Nodes.Min(n => n.Y) - 32, boxes.Count > 0 ? boxes.Min(b => b.Bounds.Top) : double.MaxValue) - 32;
        double bottom = Math.Max(ws.Nodes.Max(n => n.Y) + 30 + 18, boxes.Count > 0 ? boxes.Max(b => b.Bounds.Bottom) : double.MinValue) + 56;
        // Example: a 5000-unit map at scale 2 is cut to 1.6, giving 8000px on its long side.
        scale = Math.Min(scale,8000 / Math.Max(right-left,bottom-top));   // the renderer's own limit
        int w = (int)Math.Ceiling((right - left) * scale), h = (int)Math.Ceiling((bottom - top) * scale);

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // A solid background, so the bitmap is not transparent.
            dc.DrawRectangle(Frozen(new SolidColorBrush(Color.FromRgb(0x0B, 0x14, 0x24))), null,
                new Rect(0, 0, w, h));
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, -left * scale, -top * scale));
            // Pens divide by the export scale, so lines keep their on-screen pixel width in the
            // image. forExport leaves out selection, focus, highlight and collision marks.
            DrawScene(dc, ws, new Pens(scale), showText: true, forExport: true);
            var cap = new FormattedText(caption, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                LabelFace, 11, DecorationBrush, 1.0);
            dc.DrawText(cap, new Point(right - 24 - cap.Width, bottom - 28));
            dc.Pop();
        }
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        return Frozen(bmp);
    }

    /// What is in the air while a node is carried: only the lines the node is in,
    /// repainted with its new position — the rest of the picture is untouched.
    private void RenderDrag()
    {
        using var _ = Perf.Measure(Perf.Drawing);
        using var dc = _drag.RenderOpen();
        if (_moving.Count > 0 && Workspace is { } ws)
        {
            var pens = PensFor(_sceneZoom);
            // DistinctBy keeps the first node per id, so a duplicate id cannot make ToDictionary
            // throw.
            var byId = ws.Nodes.DistinctBy(n => n.NodeId).ToDictionary(n => n.NodeId);
            bool showText = FontSize * _sceneZoom >= MinReadableText;
            var movingIds = _moving.Select(n => n.NodeId).ToHashSet();
            foreach (var (a, b) in ws.Links)
                if ((movingIds.Contains(a) || movingIds.Contains(b)) &&
                    byId.TryGetValue(a, out var na) && byId.TryGetValue(b, out var nb))
                    dc.DrawLine(pens.Link, new Point(na.X, na.Y), new Point(nb.X, nb.Y));

            DrawAdjacencies(dc, ws, pens, touchingDrag: true);
            DrawHighlightLines(dc, ws, byId, pens, touchingDrag: true);

            // every carried node is checked against the map while that stays cheap;
            // past that only the one under the pointer is
            bool checkAll = _moving.Count * ws.Nodes.Count <= 60000;
            foreach (var node in _moving)
            {
                bool colliding = false;
                if (checkAll || ReferenceEquals(node, _grabbed))
                {
                    var placed = new PlacedItem(node.Opid, node.Label, node.X, node.Y);
                    foreach (var other in ws.Nodes)
                    {
                        // Carried nodes are not checked against each other.
                        if (_moving.Contains(other) ||
                            OverlapChecker.Touch(placed, new PlacedItem(other.Opid, other.Label, other.X, other.Y), 12) is null)
                            continue;
                        colliding = true;
                        var box = LabelMetrics.LabelBox(other.X, other.Y, other.Label);
                        dc.DrawRoundedRectangle(null, pens.Collision, new Rect(box.Left, box.Top, box.Width, box.Height), 3, 3);
                    }
                }
                DrawNode(dc, ws, node, pens, showText, colliding, bold: true);
            }
            // Returns before the selection box, so a drag and a box are never drawn together.
            return;
        }

        if (_boxing)
        {
            var a = ToMap(_boxStart);
            var b = ToMap(_boxEnd);
            // Corners are converted to map units and the pen divided by the zoom, because this
            // layer sits under the view transform.
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF)), 1.4 / _zoom)
            { DashStyle = DashStyles.Dash };
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x22, 0x2D, 0xD4, 0xBF)), pen,
                new Rect(a, b));
        }
    }
    #endregion
    #region interaction
    /// The whole map: site boxes, links, routing lines, decorations and devices —
    /// shared by the screen and the export.
    private void DrawScene(DrawingContext dc, LayoutWorkspace ws, Pens pens, bool showText, bool forExport, bool pulseLayer = false)
    {
        // The site boxes go under everything, with the site's name in their corner.
        var titleSize = forExport ? FontSize + 3 : Math.Max(FontSize * 1.15, 13 / Math.Max(_sceneZoom, 0.01));
        DrawSiteBoxes(dc, ws, pens, titleSize);
        var byId = ws.Nodes.DistinctBy(n => n.NodeId).ToDictionary(n => n.NodeId);
        // The loop glow goes under the links so the link still reads on top.
        foreach (var (a, b) in ws.LoopLinks)
            if (byId.TryGetValue(a, out var na) && byId.TryGetValue(b, out var nb) && !ws.IsHidden(na) && !ws.IsHidden(nb))
                dc.DrawLine(pens.LoopGlow, new Point(na.X, na.Y), new Point(nb.X, nb.Y));

        var focusLines = new List<(CanvasNode, CanvasNode)>();
        foreach (var (a, b) in ws.Links)
        {
            if (!byId.TryGetValue(a, out var na) || !byId.TryGetValue(b, out var nb)) continue;
            if (_moving.Contains(na) || _moving.Contains(nb)) continue;   // drawn again, on the drag layer
            if (ws.IsHidden(na) || ws.IsHidden(nb)) continue;
            bool faded = ws.IsDimmed(na) || ws.IsDimmed(nb);   // the same fade a selection gets — a search wins
            // A dark halo under each bright line separates it from lines it crosses. Faded lines
            // get none.
            if (!faded) dc.DrawLine(pens.LinkHalo, new Point(na.X, na.Y), new Point(nb.X, nb.Y));
            dc.DrawLine(faded ? pens.FadedLink : ws.IsLinkDown(na, nb) ? pens.DownLink : pens.Link, new Point(na.X, na.Y), new Point(nb.X, nb.Y));
            // the focus halo is the selection, so chased fabric keeps it
            if (!forExport && !faded && (ws.Selection.Contains(na) || ws.Selection.Contains(nb)))
                focusLines.Add((na, nb));
        }
        // drawn as their own brighter pass so an overlapping underlay cannot hide them
        foreach (var (na, nb) in focusLines)
            dc.DrawLine(pens.LinkFocusHalo, new Point(na.X, na.Y), new Point(nb.X, nb.Y));
        foreach (var (na, nb) in focusLines)
            dc.DrawLine(pens.LinkFocus, new Point(na.X, na.Y), new Point(nb.X, nb.Y));
        // Left out while either end is carried. The drag layer does not draw these, so they show
        // again on drop.
        foreach (var (a, b) in ws.DrawingOnlyLinks)
            if (byId.TryGetValue(a, out var na) && byId.TryGetValue(b, out var nb) &&
                !_moving.Contains(na) && !_moving.Contains(nb))
                dc.DrawLine(pens.DrawingLink, new Point(na.X, na.Y), new Point(nb.X, nb.Y));

        DrawAdjacencies(dc, ws, pens, touchingDrag: false);
        // Parent and child lines are screen only.
        if (!forExport) DrawHighlightLines(dc, ws, byId, pens, touchingDrag: false);

        foreach (var deco in ws.Decorations)
        {
            dc.DrawRectangle(null, pens.Decoration, new Rect(deco.X - 4, deco.Y - 4, 8, 8));
            if (showText) DrawCentered(dc, Text(deco.Text, DecorationBrush), deco.X, deco.Y + 8);
        }
        foreach (var node in ws.Nodes)
        {
            if (_moving.Contains(node)) continue;
            if (ws.IsHidden(node)) continue;
            // a dimmed node is transparent as a unit — the ring with it, never
            // the ring with a bright icon
            double opacity = ws.IsDimmed(node) ? DimmedOpacity : 1;
            if (opacity < 1) dc.PushOpacity(opacity);
            DrawNode(dc, ws, node, pens, showText, colliding: node.IsColliding && !forExport, forExport: forExport,
                pulseLayer: pulseLayer && opacity == 1);
            if (opacity < 1) dc.Pop();
        }
    }

    /// The hovered node's links, drawn brighter above the map.
    private void RenderFocus()
    {
        using var dc = _focus.RenderOpen();
        var hover = _hover;
        // No hover emphasis while carrying nodes, or before the first scene render, when
        // _sceneZoom is still NaN.
        if (hover is null || Workspace is not { } ws || _moving.Count > 0 || ws.IsHidden(hover) || double.IsNaN(_sceneZoom))
            return;
        var pens = PensFor(_sceneZoom);
        var byId = ws.Nodes.DistinctBy(n => n.NodeId).ToDictionary(n => n.NodeId);
        var lines = ws.Links.Where(l => l.A == hover.NodeId || l.B == hover.NodeId)
            .Select(l => byId.GetValueOrDefault(l.A == hover.NodeId ? l.B : l.A)).OfType<CanvasNode>()
            .Where(o => !ws.IsHidden(o)).ToList();  // a hidden neighbour keeps its line hidden

        foreach (var o in lines)
            dc.DrawLine(pens.LinkFocusHalo, new Point(hover.X, hover.Y), new Point(o.X, o.Y));
        foreach (var o in lines)
            dc.DrawLine(pens.LinkFocus, new Point(hover.X, hover.Y), new Point(o.X, o.Y));
    }

    /// Routing adjacencies as gentle curves, so they do not hide the physical link
    /// they run along. Only those touching the drag when drawing the drag layer.
    private void DrawAdjacencies(DrawingContext dc, LayoutWorkspace ws, Pens pens, bool touchingDrag)
    {
        foreach (var adj in ws.AdjacencyLines())
        {
            // Drawn in the scene when it does not touch a carried node, on the drag layer when it
            // does, so each curve appears exactly once.
            if ((_moving.Contains(adj.A) || _moving.Contains(adj.B)) != touchingDrag) continue;
            if (ws.IsHidden(adj.A) || ws.IsHidden(adj.B)) continue;
            var a = new Point(adj.A.X, adj.A.Y);
            var b = new Point(adj.B.X, adj.B.Y);
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var along = b - a;
            // Floored at 1 so coincident ends do not divide by zero.
            double length = Math.Max(along.Length, 1);
            // The bow is 12% of the length, capped at 28. Example: 100 units bows 12, 400 bows 28.
            double sag = Math.Min(28, length * 0.12);
            // Offset perpendicular to a→b, so the bow side follows the pair's order.
            var ctrl = new Point(mid.X - along.Y / length * sag, mid.Y + along.X / length * sag);
            var g = new StreamGeometry();
            using (var sg = g.Open())
            {
                sg.BeginFigure(a, false, false);
                sg.QuadraticBezierTo(ctrl, b, true, false);
            }
            g.Freeze();
            bool faded = ws.IsDimmed(adj.A) || ws.IsDimmed(adj.B);
            if (faded) dc.PushOpacity(0.3);
            dc.DrawGeometry(null, pens.Routing(adj.Protocol, adj.IsUp), g);
            if (faded) dc.Pop();
        }
    }

    /// Dashed lines from the selected node to its highlighted parents and children.
    private void DrawHighlightLines(DrawingContext dc, LayoutWorkspace ws, Dictionary<int, CanvasNode> byId, Pens pens, bool touchingDrag)
    {
        var selected = ws.Selected;
        if (selected is null) return;
        foreach (var (id, kind) in ws.Highlights)
        {
            if (!byId.TryGetValue(id, out var other)) continue;
            if ((_moving.Contains(other) || _moving.Contains(selected)) != touchingDrag) continue;
            dc.DrawLine(kind == Highlight.Parent ? pens.ParentLine : pens.ChildLine,
                new Point(other.X, other.Y), new Point(selected.X, selected.Y));
        }
    }

    private static readonly Color[] SiteColors =
    {
        Color.FromRgb(0x2D, 0xD4, 0xBF), Color.FromRgb(0x60, 0xA5, 0xFA),
        Color.FromRgb(0xA7, 0x8B, 0xFA), Color.FromRgb(0xF4, 0x72, 0xB6),
        Color.FromRgb(0xFB, 0xBF, 0x24), Color.FromRgb(0x4A, 0xDE, 0x80),
    };
    private static readonly Dictionary<string, (Brush fill, Brush stroke, Color glow)> SiteStyles =
        new(StringComparer.OrdinalIgnoreCase);

    private static (Brush fill, Brush stroke, Color glow) SiteStyle(string name)
    {
        if (SiteStyles.TryGetValue(name, out var cached)) return cached;
        // Computed by hand because string.GetHashCode differs between runs in .NET. This keeps a
        // site's colour stable, and upper-casing matches the case-blind cache.
        int hash = name.ToUpperInvariant().Aggregate(17, (h, c) => h * 31 + c);
        // Clearing the sign bit keeps an overflowed hash a valid index.
        var color = SiteColors[(hash & int.MaxValue) % SiteColors.Length];
        return SiteStyles[name] = (
            Frozen(new SolidColorBrush(Color.FromArgb(0x14, color.R, color.G, color.B))),
            Frozen(new SolidColorBrush(color)),
            Color.FromArgb(0x70, color.R, color.G, color.B));
    }

    private void DrawSiteBoxes(DrawingContext dc, LayoutWorkspace ws, Pens pens, double titleSize)
    {
        foreach (var box in ws.SiteBoxesNow())
        {
            var (fill, stroke, glow) = SiteStyle(box.Name);
            // 1.2 × the link pen, so the border follows the zoom like the links do.
            var pen = Frozen(new Pen(new SolidColorBrush(glow), pens.Link.Thickness * 1.2) { DashStyle = DashStyles.Dash });
            dc.DrawRoundedRectangle(fill, pen, new Rect(box.Bounds.Left, box.Bounds.Top,
                box.Bounds.Width, box.Bounds.Height), 14, 14);
            var title = new FormattedText($"{box.Name}  ·  {box.Count}", CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, LabelFace, titleSize, stroke, _pixelsPerDip);
            dc.DrawText(title, new Point(box.Bounds.Left + titleSize * 0.8, box.Bounds.Top + titleSize * 0.4));
        }
    }

    private static readonly Brush BadgeRed = Frozen(new SolidColorBrush(
        Color.FromRgb(0xEF, 0x44, 0x44)));
    private static readonly Brush BadgeAmber = Frozen(new SolidColorBrush(
        Color.FromRgb(0xF5, 0x9E, 0x0B)));
    private static readonly Pen BadgeEdge = Frozen(new Pen(new SolidColorBrush(
        Color.FromRgb(0x0B, 0x14, 0x24)), 1.6));
    private static readonly Brush BadgeMark = Brushes.White;

    /// Trouble and routing barely look different at a glance without them — and once
    /// links are coloured by what they carry, nothing else says which kind of fire it is.
    private static void DrawBadge(DrawingContext dc, CanvasNode n, bool serious)
    {
        // The top-right corner of the 36-unit icon box (half is 18), pulled in by 1.
        var centre = new Point(n.X + 18 - 1, n.Y - 18 + 1);
        dc.DrawEllipse(serious ? BadgeRed : BadgeAmber, BadgeEdge, centre, 7, 7);
        dc.DrawRectangle(BadgeMark, null, new Rect(centre.X - 1, centre.Y - 4.2, 2, 5)); // !
        dc.DrawEllipse(BadgeMark, null, new Point(centre.X, centre.Y + 3.2), 1.1, 1.1);
    }

    /// One device: selection or highlight ring, loop ring, halo, icon, badge and
    /// label. On the live map a device that is down hands its halo to the halo layer.
    private void DrawNode(DrawingContext dc, LayoutWorkspace ws, CanvasNode n, Pens pens, bool showText,
        bool colliding, bool bold = false, bool forExport = false, bool pulseLayer = false)
    {
        // Selection wins over a parent or child highlight. Exports get no ring.
        Pen? ring = forExport ? null : ws.Selection.Contains(n) ? pens.Selected
            : ws.Highlights.TryGetValue(n.NodeId, out var hl) ? hl == Highlight.Parent ? pens.ParentRing : pens.ChildRing
            : null;

        if (ring is not null)
        {
            double pad = 46;
            dc.DrawRoundedRectangle(null, ring, new Rect(n.X - pad / 2, n.Y - pad / 2, pad, pad), 11, 11);
        }
        if (ws.LoopNodes.Contains(n.NodeId))
        {
            // 54 units, outside the 46-unit selection ring, so both stay visible.
            double pad = 54;
            dc.DrawRoundedRectangle(null, pens.LoopRing, new Rect(n.X - pad / 2, n.Y - pad / 2, pad, pad), 14, 14);
        }

        const double size = IconImage;
        var at = new Rect(n.X - size / 2, n.Y - size / 2, size, size);
        var health = ws.HealthOf(n);
        // A device that is down gets its halo from the pulse layer on the live map. Everywhere
        // else it is drawn here.
        if (health == DeviceHealth.Down && pulseLayer)
            _pulsing.Add((n.NodeId, new Point(n.X, n.Y)));
        else if (HaloFor(health) is { } halo) dc.DrawImage(halo, at);
        dc.DrawImage(IconFor(n.Tier, health, bold), at);
        if (ws.Badges.TryGetValue(n.NodeId, out var fire))
            DrawBadge(dc, n, LayoutWorkspace.Severity(fire.Kind) <= 5);
        // The label's top is 30 units below the device centre (FontSize + 18).
        if (showText) DrawCentered(dc, Text(n.Label, colliding ? DangerBrush : LabelBrush), n.X, n.Y + FontSize + 18);

        if (colliding)
        {
            var box = LabelMetrics.LabelBox(n.X, n.Y, n.Label);
            dc.DrawRoundedRectangle(null, pens.Collision, new Rect(box.Left, box.Top, box.Width, box.Height), 3, 3);
        }
    }

    private static void DrawCentered(DrawingContext dc, FormattedText t, double x, double top) =>
        dc.DrawText(t, new Point(x - t.Width / 2, top));

    private CanvasNode? HitTest(Point screen)
    {
        var ws = Workspace;
        if (ws is null) return null;
        var world = ToMap(screen);
        // Later nodes are drawn on top, so searching backwards picks the visible one.
        for (int i = ws.Nodes.Count - 1; i >= 0; i--)   // topmost first
        {
            var n = ws.Nodes[i];
            if (ws.IsHidden(n)) continue;   // a hidden node cannot be picked
            if (LabelMetrics.IconBox(n.X, n.Y).Contains(world.X, world.Y) ||
                LabelMetrics.LabelBox(n.X, n.Y, n.Label).Contains(world.X, world.Y))
                return n;
        }
        return null;
    }

    #region gestures

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        // The click area includes the overview's 6px padding, matching its drawn box.
        if (!_miniRect.IsEmpty && new Rect(_miniRect.Left - 6, _miniRect.Top - 6,
                _miniRect.Width + 12, _miniRect.Height + 12).Contains(p))
        {
            _miniDragging = true;
            JumpTo(MiniToMap(p));
            CaptureMouse();
            e.Handled = true;
            return;
        }
        var hit = HitTest(p);

        if (e.ClickCount == 2)
        {
            if (hit is null) Fit(); else CenterOn(hit);
            e.Handled = true;
            return;
        }
        if (hit is not null) BeginDrag(hit, p);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { _boxing = true; _boxStart = _boxEnd = p; Cursor = Cursors.Cross; }
        else { _panning = true; _panStart = p; _panStartOffset = _offset; Cursor = Cursors.ScrollAll; }
        // Captured so moves and the release still arrive outside the canvas.
        CaptureMouse();
        e.Handled = true;
    }

    private void BeginDrag(CanvasNode node, Point screen)
    {
        _grabbed = node;
        _dragMoved = false;
        _dragStartScreen = screen;

        // dragging a selected node carries the whole selection along
        var ws = Workspace!;
        // The whole selection moves only when more than one node is selected and the grabbed node
        // is among them.
        var members = ws.Selection.Count > 1 && ws.Selection.Contains(node) ? ws.Selection : new HashSet<CanvasNode> { node };
        // Start positions are kept, and every move is applied from them, so offsets never
        // accumulate.
        _group = members.Select(n => (n, n.X, n.Y)).ToList();
        Cursor = Cursors.SizeAll;
    }

    private List<(CanvasNode node, int x, int y)> _group = new();
    private CanvasNode? _grabbed, _hover;
    private Point _dragStartScreen, _boxStart, _boxEnd, _panStart;
    private bool _dragMoved, _boxing, _panning;
    private Vector _panStartOffset;
    private EventHandler? _glide;

    private void DragTo(Vector screenDelta)
    {
        // Example: 60px at zoom 0.5 is 120 map units.
        var mapDelta = screenDelta / _zoom;
        foreach (var (node, x0, y0) in _group)
            LayoutWorkspace.MoveLive(node, x0 + mapDelta.X, y0 + mapDelta.Y);

        // only the moving nodes and what touches them are redrawn — the map itself
        // was not touched, which is what keeps dragging 600 nodes smooth
        RenderDrag();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_miniDragging) { JumpTo(MiniToMap(p)); return; }
        if (_grabbed is not null)
        {
            // A node only starts to move after a 4px drag, so a click stays a click.
            if (!_dragMoved)
            {
                var moved = p - _dragStartScreen;
                if (moved.Length < 4) return;
                _dragMoved = true;
                foreach (var (n, _, _) in _group) _moving.Add(n);
                // Opening and closing with nothing drawn clears the hover emphasis.
                _focus.RenderOpen().Close();
                // The scene is redrawn without the carried nodes, which _moving now excludes.
                RenderScene();          // the map minus what is being carried — normal lines underneath
            }
            DragTo(p - _dragStartScreen);
        }
        else if (_boxing) { _boxEnd = p; RenderDrag(); }
        else if (_panning)
        {
            _offset = _panStartOffset + (p - _panStart);
            var d = p - _panStart;
            // A pan counts as the user's own framing only past 4px, the same limit that makes a
            // release a click below.
            if (d.Length >= 4) _userAdjusted = true;
            ApplyView();
        }
        else if (Workspace is { } ws)
        {
            var hit = HitTest(p);
            // The same node as before needs no redraw.
            if (ReferenceEquals(hit, _hover)) return;
            _hover = hit;
            RenderFocus();
            ws.HoverText = hit is null ? null
                : $"{hit.Label}{(hit.Ip is null ? "" : "  ·  " + hit.Ip)}{(hit.StatusText is null ? "" : "  ·  " + hit.StatusText)}  ·  {hit.Tier}{(hit.Reason.Length > 0 ? " (" + hit.Reason + ")" : "")}  ·  ({hit.X}, {hit.Y})";
            Cursor = hit is null ? Cursors.Arrow : Cursors.Hand;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_miniDragging)
        {
            _miniDragging = false;
            ReleaseMouseCapture();
            RenderMiniMap();      // redrawn once the jump is over
            return;
        }
        var ws = Workspace;
        bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        if (_grabbed is not null && ws is not null)
        {
            if (_dragMoved) EndDrag(ws);
            else if (additive) ws.Toggle(_grabbed);
            else ws.SelectOnly(_grabbed);
        }
        else if (_boxing && ws is not null)
        {
            var box = new Rect(ToMap(_boxStart), ToMap(_boxEnd));
            ws.SelectMany(ws.Nodes.Where(n => box.Contains(n.X, n.Y) && !ws.IsHidden(n)), additive);
            // Clears the selection-box rectangle.
            using var _ = _drag.RenderOpen();
        }
        else if (_panning && ws is not null)
        {
            // A click on empty canvas, rather than a pan, clears the selection.
            if ((e.GetPosition(this) - _panStart).Length < 4) ws.ClearSelection();
        }
        bool wasPanning = _panning;
        _grabbed = null;
        _boxing = false;
        _panning = false;
        if (wasPanning) RenderMiniMap();
        // Hovering is ignored while a gesture runs, so nothing is left hovered afterwards.
        _hover = null;  // no mouse-over while dragging, so nothing has it anymore
        RenderFocus();
        Cursor = Cursors.Arrow;
        ReleaseMouseCapture();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover is null) return;   // nothing hovered, nothing to undo

        _hover = null;
        RenderFocus();
        if (Workspace is { } ws) ws.HoverText = null;
    }

    private void EndDrag(LayoutWorkspace ws)
    {
        // _moving is cleared before committing. If the commit raises Changed, the scene then
        // redraws with the moved nodes in it.
        _moving.Clear();
        _grabbed = null;
        _drag.RenderOpen().Close();
        ws.CommitMoves(_group, null);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        var before = ToMap(p);
        // 15% per notch. Zoom is clamped to 0.05–3.0.
        double factor = e.Delta > 0 ? 1.15 : 1 / 1.15;
        _zoom = Math.Clamp(_zoom * factor, 0.05, 3.0);
        // Keeps the map point under the cursor in place.
        _offset = new Vector(p.X - before.X * _zoom, p.Y - before.Y * _zoom);
        _userAdjusted = true;
        ApplyView();
        // Restarting pushes the full redraw past the last notch. Until then the old scene is
        // scaled.
        _settle.Stop();
        _settle.Start();        // redraws once, proportional to what is actually visible
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        var node = HitTest(e.GetPosition(this));
        if (node is null || Workspace is not { } ws) return;

        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(new System.Windows.Controls.MenuItem { Header = node.Label, IsEnabled = false });
        menu.Items.Add(new System.Windows.Controls.Separator());

        // Without tier changes, the menu offers only removal. If that is also off, no menu opens.
        if (!ws.AllowTierChange)
        {
            if (!ws.AllowAddRemove) return;     // nothing in the editor adds or removes
            bool several = ws.Selection.Count > 1 && ws.Selection.Contains(node);
            var remove = new System.Windows.Controls.MenuItem
            {
                Header = several
                    ? $"Remove {ws.Selection.Count} selected from the map"
                    : "Remove from the map",
                InputGestureText = "Delete",
            };
            remove.Click += (_, _) =>
            {
                // A lone node is selected by itself first, so RemoveSelected removes just it.
                if (!several) ws.SelectOnly(node);
                ws.RemoveSelected();
            };
            menu.Items.Add(remove);
            menu.IsOpen = true;
            e.Handled = true;
            return;
        }

        foreach (var tier in Enum.GetValues<Tier>())
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = $"Make it {tier}",
                IsCheckable = true,
                IsChecked = node.Tier == tier,
            };
            item.Click += (_, _) => ws.RequestTierChange(node, tier);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
        e.Handled = true;
    }
    #endregion

    public static (int frames, double total, double max) Stats => (_frames, _renderTotal, _renderMax);

    public static void ResetStats() { _frames = 0; _renderTotal = 0; _renderMax = 0; }

    private static void Record(double ms) { _frames++; _renderTotal += ms; _renderMax = Math.Max(_renderMax, ms); }

    /// Drives the same code path a real drag uses, then releases — so the constraint
    /// is tested where it actually runs rather than only in the domain layer.
    public void TestDrag(CanvasNode node, Vector screenDelta, bool end)
    {
        if (!ReferenceEquals(_grabbed, node))
        {
            // The screen origin is only a reference point; screenDelta is taken relative to it.
            BeginDrag(node, new Point(0, 0));
            _dragMoved = true;
            // Marks the nodes as carried exactly as the 4px threshold in OnMouseMove does.
            foreach (var (n, _, _) in _group) _moving.Add(n);
            RenderScene();
        }
        DragTo(screenDelta);
        if (end) EndDrag(Workspace!);
    }

    /// Pan, zoom and fit exactly as the mouse wheel and “Fit map” do them — so a test
    /// reads the frame the user sees rather than a fresh render that would hide lag.
    public void TestPan(Vector delta) { _offset += delta; ApplyView(); }

    public void TestZoom(double factor, bool settle)
    {
        _zoom = Math.Clamp(_zoom * factor, 0.05, 3.0);
        ApplyView();
        if (settle) RenderScene();
    }
    #endregion
}
