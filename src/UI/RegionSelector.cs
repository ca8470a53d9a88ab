using System;
using System.Drawing;
using System.Windows.Forms;

namespace RepTracker.UI;

/// <summary>
/// Fullscreen snipping-tool overlay: a frozen screenshot is shown, the user drags a
/// box around the rank list, and the selection is returned as screen pixels
/// (<see cref="SelectedRegion"/>).
/// </summary>
public sealed class RegionSelector : Form
{
  private readonly Bitmap _background;
  private Point _startPoint;
  private Rectangle _selection = Rectangle.Empty;
  private bool _isSelecting;

  // The overlay is armed ~400 ms after it appears, so the ESC/click that *opened*
  // it (its keyboard/mouse messages are still in flight right after ShowDialog)
  // can't insta-close it.
  private readonly int _armedTick;

  /// <summary>The chosen region in screen coordinates; Empty if cancelled.</summary>
  public Rectangle SelectedRegion { get { return _selection; } }

  public RegionSelector(Bitmap screenshot)
  {
    _background = screenshot;
    // TickCount is in milliseconds and Armed compares against this fixed deadline.
    _armedTick = Environment.TickCount + 400;
    FormBorderStyle = FormBorderStyle.None;
    WindowState = FormWindowState.Maximized;
    StartPosition = FormStartPosition.Manual;
    // Selection coordinates are client coordinates of this form; they match screen pixels because
    // the form is placed over the primary screen's bounds.
    Bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds
      ?? new Rectangle(0, 0, screenshot.Width, screenshot.Height);
    DoubleBuffered = true;
    Cursor = Cursors.Cross;
    TopMost = true;
    BackgroundImage = _background;
    BackgroundImageLayout = ImageLayout.Stretch;
    KeyPreview = true;
  }

  private bool Armed { get { return Environment.TickCount >= _armedTick; } }

  protected override void OnShown(EventArgs e)
  {
    base.OnShown(e);
    // The selector always covers the primary screen; bring it in front so a drag
    // can't start on a window behind it.
    try { Activate(); BringToFront(); Focus(); }
    catch { }
  }

  protected override void OnMouseDown(MouseEventArgs e)
  {
    // Both the button that cancels and a left press that would start a drag are ignored until
    // armed, so leftover input from opening the overlay does nothing.
    if (!Armed) { return; }
    if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
    {
      DialogResult = DialogResult.Cancel;
      Close();
      return;
    }

    if (e.Button != MouseButtons.Left) { return; }
    _isSelecting = true;
    _startPoint = e.Location;
    _selection = Rectangle.Empty;
  }

  protected override void OnMouseMove(MouseEventArgs e)
  {
    if (!_isSelecting) { return; }
    var x = Math.Min(_startPoint.X, e.X);
    var y = Math.Min(_startPoint.Y, e.Y);
    // Width and height come from absolute differences, so dragging up or left still gives a
    // positive rectangle.
    var w = Math.Abs(_startPoint.X - e.X);
    var h = Math.Abs(_startPoint.Y - e.Y);
    _selection = new Rectangle(x, y, w, h);
    Invalidate();
  }

  protected override void OnMouseUp(MouseEventArgs e)
  {
    if (!_isSelecting) { return; }
    _isSelecting = false;
    // A drag of 8 px or less on either side is treated as a stray click: the overlay stays open
    // and the selection is kept for another try.
    if (_selection.Width > 8 && _selection.Height > 8)
    {
      DialogResult = DialogResult.OK;
      Close();
      return;
    }

    Invalidate();
  }

  protected override void OnKeyDown(KeyEventArgs e)
  {
    // Escape is only honoured once armed; the key still goes on to base handlers either way.
    if (Armed && e.KeyCode == Keys.Escape)
    {
      DialogResult = DialogResult.Cancel;
      Close();
    }

    base.OnKeyDown(e);
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    var g = e.Graphics;

    // Instruction banner at the top (also makes any cancel-on-click path obvious).
    using (var banner = new Font("Segoe UI", 15f, FontStyle.Bold))
    using (var bg = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
    using (var fg = new SolidBrush(Color.Cyan))
    {
      var hint = "Drag a frame around the whole rank list, then release   ·   ESC = Cancel";
      g.FillRectangle(bg, 0, 0, Width, 40);
      g.DrawString(hint, banner, fg, 16f, 8f);
    }

    // No dimming, frame or label is drawn until a drag has a size.
    if (_selection == Rectangle.Empty)
    {
      return;
    }

    // Darken everything outside the selection.
    using (var dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
    {
      using var region = new Region(ClientRectangle);
      region.Exclude(_selection);
      g.FillRegion(dim, region);
    }

    using (var border = new Pen(Color.Cyan, 2f))
    {
      g.DrawRectangle(border, _selection);
    }

    using (var font = new Font("Consolas", 13f, FontStyle.Bold))
    using (var shade = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
    using (var brush = new SolidBrush(Color.White))
    {
      var label = string.Format("{0} x {1} px", _selection.Width, _selection.Height);
      var lx = _selection.X;
      // The size label sits above the box when there is room (top edge below 26 px), otherwise
      // just under its bottom edge, e.g. Y=10 puts it at Bottom+4.
      var ly = _selection.Y > 26 ? _selection.Y - 24 : _selection.Bottom + 4;
      var size = g.MeasureString(label, font);
      g.FillRectangle(shade, lx, ly, size.Width + 8, size.Height + 2);
      g.DrawString(label, font, brush, lx + 4, ly);
    }
  }
}
