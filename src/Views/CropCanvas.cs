/*
 * A WPF element that draws a crop session's image with zoom and pan and overlays corner handles
 * that can be dragged or nudged with arrow keys. Screen and image pixels are linked by _zoom and
 * _pan. In stretch mode, once a warped preview exists, the canvas shows that preview with handles
 * at its four corners and maps each edit back through a homography into the session's source
 * corners. Previews are built on a background task after a 30 ms debounce, and stale results are
 * dropped using version and cancellation checks. Corner changes go through NotifyCornersChanged so
 * the preview and the drawing refresh.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EasyCrop.Cropping;
using SixLabors.ImageSharp.PixelFormats;

namespace EasyCrop.Views;

/// <summary>
/// The shared crop canvas: zoom/pan (wheel, drag on empty area), draggable
/// corner overlay with arrow-key nudge (Shift = 10px bulk step). Straighten rotates the
/// session's working bitmap in place (corners ride along), so crop lines stay glued to the
/// image. Hosts whichever tool is active — the session is tool-agnostic.
/// </summary>
public sealed class CropCanvas : FrameworkElement
{
    private CropSession? _session;
    private const double MinZoom = 0.1, MaxZoom = 32.0;
    private double _zoom = 1.0;
    /// <summary>
    /// Screen offset of the image's top-left pixel; ImageToScreen computes image × zoom + pan.
    /// </summary>
    private Vector _pan;
    private const double HandleSize = 10;
    /// <summary>
    /// Index of the handle being dragged, or null when the mouse is panning or idle.
    /// </summary>
    private int? _dragCorner;
    private Point _lastMouse;
    private bool _panning;
    private WriteableBitmap? _workingBitmap;          // display source for the base image
    private WriteableBitmap? _previewBitmap;          // stretch-warped preview (async)
    /// <summary>
    /// Needed because the session's corners keep moving while the shown preview still reflects
    /// older ones.
    /// </summary>
    private Polygon? _previewPolygon;                 // source corners the preview was warped from
    private DispatcherTimer? _previewTimer;
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Incremented for each preview job; only the job holding the latest number may publish its
    /// bitmap.
    /// </summary>
    private int _previewVersion;

    public CropSession? Session
    {
        get => _session;
        set
        {
            // The old preview is dropped so it never shows over the new session. The previous
            // session is not disposed here.
            _session = value;
            _previewBitmap = null;
            ReloadWorkingBitmap();
            RequestPreview();
            InvalidateVisual();
        }
    }

    public double Zoom => _zoom;

    public void ReloadWorkingBitmap()
    {
        // The display bitmap is built from Working only here and in the Session setter, so it must
        // be called after the working image is replaced, for example after a rotation.
        _workingBitmap = _session is null
            ? null
            : BitmapConvert.ToBitmap(_session.Working);
        // An existing preview is kept while stretch is on, so the display does not flash back to
        // the source image.
        if (_session is null || !_session.Stretch)
            _previewBitmap = null;
        InvalidateVisual();
    }

    public void FitToWindow()
    {
        var bmp = DisplayBitmap();
        if (bmp is null || ActualWidth <= 1 || ActualHeight <= 1) return;
        // Uses a 16-unit margin. Example: an 800×600 canvas and a 1600×1200 image give
        // min(784/1600, 584/1200) ≈ 0.487, and the pan then centres the image.
        double z = Math.Min((ActualWidth - 16) / bmp.PixelWidth, (ActualHeight - 16) / bmp.PixelHeight);
        _zoom = Math.Clamp(z, MinZoom, MaxZoom);
        _pan = new Vector((ActualWidth - bmp.PixelWidth * _zoom) / 2,
                           (ActualHeight - bmp.PixelHeight * _zoom) / 2);
        InvalidateVisual();
    }

    /// <summary>Called by tools after the session's corners change.</summary>
    public void NotifyCornersChanged()
    {
        RequestPreview();
        InvalidateVisual();
    }

    /// <summary>
    /// Every tested point counts as a hit, so mouse input reaches the element wherever it is
    /// pressed.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) =>
        new PointHitTestResult(this, hitTestParameters.HitPoint);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(30, 30, 30)), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        var bmp = DisplayBitmap();
        if (_session is null || bmp is null) return;

        // The clip keeps a zoomed or panned image from drawing outside the element.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        dc.DrawImage(bmp, new Rect(_pan.X, _pan.Y,
            bmp.PixelWidth * _zoom, bmp.PixelHeight * _zoom));

        var pts = OverlayCorners(bmp);
        if (pts.Count >= 2)
        {
            var pen = new Pen(Brushes.Gold, 1.5);
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // The figure is closed but unfilled, so the last corner joins the first with a
                // gold outline.
                gc.BeginFigure(ImageToScreen(pts[0]), false, true);
                for (int i = 1; i < pts.Count; i++) gc.LineTo(ImageToScreen(pts[i]), true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        for (int i = 0; i < pts.Count; i++)
        {
            var center = ImageToScreen(pts[i]);
            var fill = i == _session.SelectedCorner ? Brushes.Orange : Brushes.White;
            dc.DrawRectangle(fill, new Pen(Brushes.Black, 1), HandleRect(center));
        }
        dc.Pop();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var pos = e.GetPosition(this);
        var anchor = ScreenToImage(pos);
        // The image point under the cursor is taken at the old zoom, and the pan is then solved so
        // that it stays under the cursor. Example: zoom 1, pan 0, cursor (100,100) → anchor
        // (100,100); at zoom 1.1 the pan becomes (−10,−10), and 100×1.1−10 = 100.
        double factor = e.Delta > 0 ? 1.1 : 1 / 1.1;
        _zoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
        _pan = (Vector)pos - new Vector(anchor.X * _zoom, anchor.Y * _zoom);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Taking focus lets the arrow keys arrive in OnKeyDown.
        Focus();
        var pos = e.GetPosition(this);
        var bmp = DisplayBitmap();
        if (_session is null || bmp is null) return;
        var pts = OverlayCorners(bmp);
        // Handles are tested in corner order, so the lowest index wins where they overlap.
        for (int i = 0; i < pts.Count; i++)
        {
            if (HandleRect(ImageToScreen(pts[i])).Contains(pos))
            {
                _dragCorner = i;
                _session.SelectedCorner = i;
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }
        }
        // A press that misses every handle starts a pan instead.
        _panning = true;
        _lastMouse = pos;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var pos = e.GetPosition(this);
        if (_panning && e.LeftButton == MouseButtonState.Pressed)
        {
            _pan += pos - _lastMouse;
            _lastMouse = pos;
            InvalidateVisual();
            return;
        }
        if (_dragCorner is int c && _session is not null
            && e.LeftButton == MouseButtonState.Pressed)
        {
            // The screen point is converted to display-bitmap space; MoveOverlayCorner decides
            // whether that means the preview or the source.
            var p = ScreenToImage(pos);
            MoveOverlayCorner(c, p);
            NotifyCornersChanged();
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Both modes end on release, and capture is released only if this element holds it.
        _dragCorner = null;
        _panning = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    public void HandleArrowKey(Key key)
    {
        if (_session is null) return;
        // Shift uses a 10-unit step, which is the handle size; otherwise the step is 1.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? HandleSize : 1;
        OnArrow(key, step);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_session is null) return;
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? HandleSize : 1;
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            OnArrow(e.Key, step);
            e.Handled = true;
        }
    }

    private void OnArrow(Key key, double step)
    {
        if (_session is null) return;
        double dx = 0, dy = 0;
        switch (key)
        {
            case Key.Left: dx = -step; break;
            case Key.Right: dx = step; break;
            case Key.Up: dy = -step; break;
            case Key.Down: dy = step; break;
            default: return;
        }
        // While the preview is shown, the nudge is applied in preview space, so a step of 1 moves
        // the displayed warped corner by one pixel.
        if (_session.Stretch && _previewBitmap is not null)
            NudgePreview(dx, dy);
        else
            _session.Nudge(dx, dy);
        NotifyCornersChanged();
    }

    private WriteableBitmap? DisplayBitmap()
    {
        if (_session is null) return _workingBitmap;
        if (_session.Stretch && _previewBitmap is not null) return _previewBitmap;
        return _workingBitmap;
    }

    /// <summary>Returns corners in the display bitmap's pixel space.</summary>
    private IReadOnlyList<PointD> OverlayCorners(WriteableBitmap bmp)
    {
        if (_session is null) return Array.Empty<PointD>();
        // The preview rectangle's corners are returned only when the bitmap being drawn really is
        // the preview; otherwise the session's own corners are used.
        if (_session.Stretch && _previewBitmap is not null && ReferenceEquals(bmp, _previewBitmap))
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            return new[] { new PointD(0, 0), new PointD(w, 0), new PointD(w, h), new PointD(0, h) };
        }
        return _session.Corners;
    }

    /// <summary>Maps an image-space drag point into the session's native corner space.</summary>
    private void MoveOverlayCorner(int index, PointD imagePoint)
    {
        if (_session is null) return;
        if (_session.Stretch && _previewBitmap is not null)
        {
            // The drag point is on the shown preview, so it maps back through the corners that
            // preview was warped from, not the ones already moved since.
            var p = PreviewToSource(imagePoint, _previewPolygon);
            _session.MoveCorner(index, p);
            return;
        }
        _session.MoveCorner(index, imagePoint);
    }

    /// <summary>Arrow-key nudge while showing the warped stretch preview (dest-correct steps).</summary>
    private void NudgePreview(double dx, double dy)
    {
        if (_session is null || _previewBitmap is null) return;
        // Clamped to 0..3 because the preview always has four corners.
        int index = Math.Clamp(_session.SelectedCorner, 0, 3);
        int w = _previewBitmap.PixelWidth, h = _previewBitmap.PixelHeight;
        // The selected preview corner is shifted by the delta; for example, corner 2 of a 400×300
        // preview with dx=1 becomes (401,300).
        var moved = index switch
        {
            0 => new PointD(dx, dy),
            1 => new PointD(w + dx, dy),
            2 => new PointD(w + dx, h + dy),
            _ => new PointD(dx, h + dy)
        };
        // Maps through the session's current polygon rather than _previewPolygon.
        var sourcePoint = PreviewToSource(moved);
        _session.MoveCorner(index, sourcePoint);
    }

    private PointD PreviewToSource(PointD dest, Polygon? warpedFrom = null)
    {
        if (_session is null || _previewBitmap is null) return dest;
        int w = _previewBitmap.PixelWidth, h = _previewBitmap.PixelHeight;
        // The homography maps the source quad onto the preview rectangle, and its inverse carries
        // a preview point back. Without a session or preview, or with a polygon other than a quad,
        // the point is returned unchanged.
        var src = warpedFrom ?? _session.CurrentPolygon();
        if (src.Count != 4) return dest;
        var sp = new[] { src[0], src[1], src[2], src[3] };
        var dp = new[] { new PointD(0, 0), new PointD(w, 0), new PointD(w, h), new PointD(0, h) };
        try
        {
            var forward = Homography.Compute(sp, dp);
            var inverse = Homography.Invert(forward);
            return Homography.Apply(inverse, dest);
        }
        catch (InvalidOperationException)
        {
            // If Compute or Invert throws InvalidOperationException, the selected corner's current
            // position is returned, so the move leaves that corner where it is.
            return _session.Corners[Math.Clamp(_session.SelectedCorner, 0, _session.Corners.Count - 1)];
        }
    }

    private Point ImageToScreen(PointD p) =>
        new(p.X * _zoom + _pan.X, p.Y * _zoom + _pan.Y);

    private PointD ScreenToImage(Point p) =>
        new((p.X - _pan.X) / _zoom, (p.Y - _pan.Y) / _zoom);

    /// <summary>
    /// The hit and draw square is centred on the corner's screen point and stays the same size at
    /// any zoom.
    /// </summary>
    private static Rect HandleRect(Point center) =>
        new(center.X - HandleSize / 2, center.Y - HandleSize / 2, HandleSize, HandleSize);

    /// <summary>Debounced background stretch-warp preview; UI thread stays responsive.</summary>
    private void RequestPreview()
    {
        // Leaving stretch clears the preview and starts no timer.
        if (_session is null || !_session.Stretch)
        {
            _previewBitmap = null;
            return;
        }
        // The timer is created once. Stopping and starting it restarts the countdown, so a burst
        // of changes produces one job 30 ms after the last change. Removing the handler before
        // adding it keeps it attached exactly once.
        _previewTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _previewTimer.Stop();
        _previewTimer.Tick -= PreviewTimerOnTick;
        _previewTimer.Tick += PreviewTimerOnTick;
        _previewTimer.Start();
    }

    private void PreviewTimerOnTick(object? sender, EventArgs e)
    {
        // Stopping makes each tick fire only once.
        _previewTimer?.Stop();
        StartPreviewJob();
    }

    private void StartPreviewJob()
    {
        if (_session is null || !_session.Stretch) return;

        int version = ++_previewVersion;
        // Cancelling the previous token lets an older job skip its work if it has not started yet.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;

        // The polygon is captured on the UI thread, and the image is cloned so the background task
        // reads its own pixels while the session may rotate or dispose Working.
        var poly = _session.CurrentPolygon();
        SixLabors.ImageSharp.Image<Rgba32> clone;
        try { clone = _session.Working.Clone(); }
        catch { return; }

        _ = Task.Run(() =>
        {
            try
            {
                // The task owns the clone and disposes it whether it finishes or bails out.
                using (clone)
                {
                    if (token.IsCancellationRequested) return;
                    // The preview is warped with its longest edge capped at 1200, smaller than the
                    // full cut, to keep it fast.
                    using var warped = StretchWarp.Warp(clone, poly, maxEdge: 1200);
                    var bmp = BitmapConvert.ToBitmap(warped);
                    Dispatcher.Invoke(() =>
                    {
                        // Checked again on the UI thread, because a newer job may have started
                        // while this one was warping.
                        if (token.IsCancellationRequested || version != _previewVersion) return;
                        _previewBitmap = bmp;
                        // The polygon is stored alongside the bitmap so drags on this preview map
                        // back through the corners it was made from.
                        _previewPolygon = poly;
                        InvalidateVisual();
                    });
                }
            }
            catch (InvalidOperationException) { /* degenerate mid-drag, keep last preview */ }
        }, token);
    }
}
