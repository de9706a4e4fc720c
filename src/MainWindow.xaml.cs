/*
 * Hosts one CropSession at a time and drives it from the window's controls. Open loads a bitmap
 * and starts a session. The mode, corner-count, stretch, fill and rotation handlers push each
 * change into the session and then tell Canvas to reload or redraw. Done asks the session for the
 * cropped result and saves it through a save-dialog loop. Every handler shares the session and
 * returns early while none is open, and _suppressUi is raised around code-driven control changes
 * so their change events don't write back into the session.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using EasyCrop.Cropping;
using Microsoft.Win32;

namespace EasyCrop;

public partial class MainWindow : Window {
    /// <summary>
    /// Null until the first successful Open; replaced and disposed on each later Open, and disposed
    /// when the window closes.
    /// </summary>
    private CropSession? _session;
    /// <summary>
    /// True only while code itself sets a control's value; each change handler checks it and
    /// ignores the event.
    /// </summary>
    private bool _suppressUi;

    public MainWindow() {
        InitializeComponent();
        // Offers corner counts 3 through 8, defaulting to 4; CurrentCornerCount also falls back to
        // 4 if nothing is selected.
        for (var n = 3; n <= 8; n++) CornerCountBox.Items.Add(n);
        CornerCountBox.SelectedItem = 4;
        AngleBox.Text = "0.00";
        StretchBox.IsEnabled = true;
        FillBox.Items.Add(OutsideFill.Transparent);
        FillBox.Items.Add(OutsideFill.Black);
        FillBox.Items.Add(OutsideFill.White);
        FillBox.SelectedItem = OutsideFill.Black;
        // Fill only matters for odd shapes, so the box starts disabled; UpdateFillEnabled turns it
        // on when that mode is chosen.
        FillBox.IsEnabled = false;
    }

    private void Window_Closed(object? sender, EventArgs e) => _session?.Dispose();

    private void Open_Click(object sender, RoutedEventArgs e) {
        var dlg = new OpenFileDialog {
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.webp|All files|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        try {
            // The bitmap is loaded before the old session is disposed, so a load failure leaves
            // the current session and canvas untouched.
            var bitmap = ImageIO.LoadCopy(dlg.FileName);
            _session?.Dispose();
            _session = CropSession.Start(bitmap, dlg.FileName, CurrentCornerCount(), CurrentMode());
            // Stretch applies only in Rectangle mode, even if the box is still checked.
            _session.Stretch = StretchBox.IsChecked == true && _session.Mode == CropMode.Rectangle;
            Canvas.Session = _session;
            // Queued on the dispatcher rather than called directly, so fitting runs after the
            // current handler returns.
            Dispatcher.BeginInvoke(Canvas.FitToWindow);
            SyncAngleText();
            SyncFillBox();
            UpdateFillEnabled();
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "EasyCrop", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CornerCount_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_suppressUi || _session is null) return;
        _session.CornerCount = CurrentCornerCount();
        Canvas.NotifyCornersChanged();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e) {
        if (_suppressUi || _session is null) return;
        _session.Mode = CurrentMode();
        // Corner count is reassigned after the mode changes, so the session gets the selected
        // count under the new mode.
        _session.CornerCount = CurrentCornerCount();
        StretchBox.IsEnabled = _session.Mode == CropMode.Rectangle;
        if (_session.Mode != CropMode.Rectangle) {
            // Unchecking Stretch would otherwise fire Stretch_Changed; the flag makes that handler
            // skip.
            _suppressUi = true;
            StretchBox.IsChecked = false;
            _suppressUi = false;
        }
        UpdateFillEnabled();
        Canvas.ReloadWorkingBitmap();
        Canvas.NotifyCornersChanged();
    }

    private void Fill_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (_suppressUi || _session is null) return;
        if (FillBox.SelectedItem is OutsideFill fill) _session.OutsideFill = fill;
    }

    private void Stretch_Changed(object sender, RoutedEventArgs e) {
        if (_suppressUi || _session is null) return;
        _session.Stretch = StretchBox.IsChecked == true;
        Canvas.NotifyCornersChanged();
        // Turning stretch off also reloads the working bitmap, after the corners are redrawn.
        if (!_session.Stretch) Canvas.ReloadWorkingBitmap();
    }

    private void RotateCw_Click(object sender, RoutedEventArgs e) => ApplyRotate(0.01);
    private void RotateCcw_Click(object sender, RoutedEventArgs e) => ApplyRotate(-0.01);
    private void ResetAngle_Click(object sender, RoutedEventArgs e) {
        if (_session is null) return;
        // Rotates by the negative of the baked angle, bringing it back to zero; at 1.50 the delta
        // is -1.50.
        ApplyRotate(-_session.BakedAngle);
    }

    private void RotateSlider_MouseUp(object sender, MouseButtonEventArgs e) => CommitSliderRotate();
    private void RotateSlider_LostMouse(object sender, MouseEventArgs e) => CommitSliderRotate();

    private void CommitSliderRotate() {
        var delta = RotateSlider.Value;
        // Releases with the slider near zero are ignored; otherwise the slider snaps back to 0 and
        // its value is applied as a relative rotation.
        if (Math.Abs(delta) < 0.005) return;
        RotateSlider.Value = 0;
        ApplyRotate(delta);
    }

    private void AngleBox_LostFocus(object sender, RoutedEventArgs e) => CommitAngleBox();
    private void AngleBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CommitAngleBox(); }

    private void CommitAngleBox() {
        if (_session is null) return;
        // Unparsable text is replaced with the current angle instead of applying anything.
        if (!double.TryParse(AngleBox.Text, out var target)) {
            SyncAngleText();
            return;
        }
        // The box holds an absolute angle, but rotation is relative: typing 3.00 with a baked
        // angle of 1.25 rotates by 1.75.
        var delta = target - _session.BakedAngle;
        ApplyRotate(delta);
    }

    private void ApplyRotate(double degrees) {
        // Deltas under 0.005 degrees are dropped but the text is still resynced, so typing the
        // current angle just reformats it.
        if (_session is null || Math.Abs(degrees) < 0.005) {
            SyncAngleText();
            return;
        }
        _session.RotateWorking(degrees);
        Canvas.ReloadWorkingBitmap();
        Canvas.NotifyCornersChanged();
        SyncAngleText();
    }

    private void Fit_Click(object sender, RoutedEventArgs e) => Canvas.FitToWindow();

    private void Done_Click(object sender, RoutedEventArgs e) {
        if (_session is null) return;
        // CanComplete is checked before any dialog opens, so degenerate corners never reach
        // Complete.
        if (!_session.CanComplete) {
            MessageBox.Show(this, "Corners are degenerate; straighten the shape.", "EasyCrop",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try {
            // The result is disposed when the method leaves, whether the save succeeded, was
            // cancelled or threw.
            using var result = _session.Complete();
            var originalPath = _session.OriginalPath;
            var copyPath = Naming.NextCopyPath(originalPath);
            var wantsTransparency = _session.Mode == CropMode.OddShape
                                    && _session.OutsideFill == OutsideFill.Transparent;
            // A transparent odd-shape crop needs alpha, so if ImageIO reports the proposed
            // extension can't hold it, the name switches to .png and the dialog preselects PNG.
            if (wantsTransparency && !ImageIO.SupportsAlpha(copyPath))
                copyPath = Path.ChangeExtension(copyPath, ".png");

            // Loops until a save succeeds or the dialog is cancelled; choosing the original file
            // or declining to replace an existing one shows the dialog again.
            while (true) {
                // The dialog's own overwrite prompt is off because the loop asks about replacing,
                // after first rejecting the original path.
                var sfd = new SaveFileDialog {
                    InitialDirectory = Path.GetDirectoryName(originalPath) ?? "",
                    FileName = Path.GetFileName(copyPath),
                    Filter = "JPEG|*.jpg;*.jpeg|PNG|*.png|TIFF|*.tif;*.tiff|WebP|*.webp|BMP|*.bmp",
                    FilterIndex = wantsTransparency ? 2 : FilterIndexFor(originalPath),
                    AddExtension = true,
                    OverwritePrompt = false
                };
                if (sfd.ShowDialog(this) != true) return;
                var target = sfd.FileName;
                if (Naming.IsOriginalPath(originalPath, target)) {
                    MessageBox.Show(this, "EasyCrop will not overwrite the original file.", "EasyCrop",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                if (File.Exists(target)) {
                    var replace = MessageBox.Show(this, "Replace existing file?", "EasyCrop",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (replace != MessageBoxResult.Yes) continue;
                }
                ImageIO.Save(result, originalPath, target);
                break;
            }
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "EasyCrop", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e) {
        // Keys typed into text or combo boxes keep their normal behavior; only other arrow presses
        // go to the canvas and are marked handled.
        if (e.OriginalSource is System.Windows.Controls.TextBox
            || e.OriginalSource is System.Windows.Controls.ComboBox
            || e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;
        switch (e.Key) {
            case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                Canvas.HandleArrowKey(e.Key);
                e.Handled = true;
                break;
        }
    }

    private CropMode CurrentMode() => OddMode.IsChecked == true ? CropMode.OddShape : CropMode.Rectangle;

    private int CurrentCornerCount() => CornerCountBox.SelectedItem is int n ? n : 4;

    private void SyncAngleText() {
        var angle = _session?.BakedAngle ?? 0;
        AngleBox.Text = angle.ToString("0.00");
    }

    private void SyncFillBox() {
        _suppressUi = true;
        FillBox.SelectedItem = _session?.OutsideFill ?? OutsideFill.Black;
        _suppressUi = false;
    }

    private void UpdateFillEnabled() {
        FillBox.IsEnabled = CurrentMode() == CropMode.OddShape;
    }

    /// <summary>
    /// Maps the original file's extension to a one-based index in the save filter list; unknown
    /// extensions select JPEG.
    /// </summary>
    private static int FilterIndexFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
        ".png" => 2,
        ".tif" or ".tiff" => 3,
        ".webp" => 4,
        ".bmp" => 5,
        _ => 1
    };
}
