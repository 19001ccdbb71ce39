using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bradevex {

// the soft shadow sheet behind the floating card. It is a click-through, WS_EX_NOACTIVATE layered
// window rendered with UpdateLayeredWindow from its own per-pixel alpha (the blurred shadow plus the
// card fill). The mask is built once (premultiplied BGRA) and copied into a reusable top-down DIB.
// On resize only the rows between the old and new bottom edge are rewritten. HideFromCapture
// (WDA_EXCLUDEFROMCAPTURE) keeps it out of screen captures.
internal class ModalBackdrop : Form {
  private readonly int pad;
  private readonly int w, masterH, stride;       // master buffer size for the tallest card
  private readonly int slice;                    // rows at the top/bottom edge that differ from the flat middle
  private readonly bool hide;
  private readonly byte[] master;                // premultiplied BGRA for the tallest-card height
  private IntPtr memDc, dib, oldObj, bits;       // the live DIB + its bits pointer (section in place)
  private int curBottom;                         // content height the section currently holds
  [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFOHEADER {
    public int biSize, biWidth, biHeight; public short biPlanes, biBitCount;
    public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
  }
  [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

  public ModalBackdrop(int modalW, int tallestH, int radius, int blur, int drop, float opacity, bool hideFromCapture) {
    hide = hideFromCapture;
    pad = blur + drop;
    w = modalW + pad * 2;
    masterH = tallestH + pad * 2;
    stride = w * 4;
    // edge rows kept from the master's top and bottom; the rows between repeat one flat middle row
    slice = Math.Min(masterH / 2, pad + drop + radius + blur * 3 / 2 + 2);
    master = Build(modalW, tallestH, radius, blur, drop, opacity);
    Premultiply(master);
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual;
  }

  protected override CreateParams CreateParams {
    get { var cp = base.CreateParams;
      cp.ExStyle |= Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED;
      return cp; }
  }
  protected override bool ShowWithoutActivation { get { return true; } }
  protected override void OnShown(EventArgs e) {
    base.OnShown(e);
    if (hide) Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE);  // keep it out of the capture
  }

  // shadow mask of the card padded by blur + drop, blurred, with the card itself filled on top.
  private byte[] Build(int mw, int mh, int radius, int blur, int drop, float opacity) {
    int n = w * masterH; var prev = new float[n];
    using (var bmp = new Bitmap(w, masterH, PixelFormat.Format32bppArgb)) {
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(Color.Transparent); g.SmoothingMode = SmoothingMode.AntiAlias;
        // The shadow shape is shifted down by drop. The card fill drawn later is not shifted.
        using (var path = Ui.RoundRect(new RectangleF(pad, pad + drop, mw, mh), radius))
          using (var br = new SolidBrush(Color.Black)) g.FillPath(br, path);
      }
      var src = Bytes(bmp);
      for (int i = 0; i < n; i++) prev[i] = src[i * 4 + 3] / 255f;
    }
    // box-blur the alpha plane with running sums, 3 passes, clamp-edge
    int r = Math.Max(1, blur / 2);
    var tmp = new float[n];
    for (int pass = 0; pass < 3; pass++) { BoxH(prev, tmp, r); BoxV(tmp, prev, r); }
    using (var bmp = new Bitmap(w, masterH, PixelFormat.Format32bppArgb)) {
      var px = new byte[n * 4];
      // The result is clamped to 0..255 because opacity above 1 could push it past a byte.
      for (int i = 0; i < n; i++) { int a = (int)Math.Round(prev[i] * opacity * 255f); px[i * 4 + 3] = (byte)(a < 0 ? 0 : a > 255 ? 255 : a); }
      Put(bmp, px);
      // the card itself is laid over the shadow
      using (var g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias; g.CompositingMode = CompositingMode.SourceOver;
        using (var path = Ui.RoundRect(new RectangleF(pad, pad, mw, mh), radius))
          using (var br = new SolidBrush(Paper.White)) g.FillPath(br, path);
      }
      return Bytes(bmp);
    }
  }

  private void BoxH(float[] src, float[] dst, int r) {
    float s = 1f / (r * 2 + 1);
    for (int row = 0; row < masterH; row++) {
      int o = row * w; float sum = 0;
      // Samples outside the row add nothing while the divisor stays at 2r+1, so values near the
      // buffer edge are pulled toward zero.
      for (int x = -r; x <= r; x++) if (x >= 0 && x < w) sum += src[o + x];
      for (int x = 0; x < w; x++) { dst[o + x] = sum * s; int a = x + r + 1, c = x - r; if (a < w) sum += src[o + a]; if (c >= 0) sum -= src[o + c]; }
    }
  }
  private void BoxV(float[] src, float[] dst, int r) {
    float s = 1f / (r * 2 + 1);
    for (int x = 0; x < w; x++) {
      float sum = 0;
      for (int y = -r; y <= r; y++) if (y >= 0 && y < masterH) sum += src[y * w + x];
      for (int y = 0; y < masterH; y++) { dst[y * w + x] = sum * s; int a = y + r + 1, c = y - r; if (a < masterH) sum += src[a * w + x]; if (c >= 0) sum -= src[c * w + x]; }
    }
  }
  private static byte[] Bytes(Bitmap b) {
    var rc = new Rectangle(0, 0, b.Width, b.Height);
    var bd = b.LockBits(rc, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    try {
      var c = new byte[b.Width * b.Height * 4];
      // Rows are copied one at a time because the bitmap stride can be wider than Width*4.
      for (int yy = 0; yy < b.Height; yy++) Marshal.Copy((IntPtr)((long)bd.Scan0 + (long)yy * bd.Stride), c, yy * b.Width * 4, b.Width * 4);
      return c;
    } finally { b.UnlockBits(bd); }
  }
  private static void Put(Bitmap b, byte[] px) {
    var rc = new Rectangle(0, 0, b.Width, b.Height);
    var bd = b.LockBits(rc, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
    try { for (int yy = 0; yy < b.Height; yy++) Marshal.Copy(px, yy * b.Width * 4, (IntPtr)((long)bd.Scan0 + (long)yy * bd.Stride), b.Width * 4); }
    finally { b.UnlockBits(bd); }
  }
  // UpdateLayeredWindow wants premultiplied colour.
  private static void Premultiply(byte[] px) {
    for (int i = 0; i + 3 < px.Length; i += 4) {
      int a = px[i + 3];
      // Fully opaque pixels are already premultiplied.
      if (a == 255) continue; px[i] = (byte)(px[i] * a / 255); px[i + 1] = (byte)(px[i + 1] * a / 255); px[i + 2] = (byte)(px[i + 2] * a / 255);
    }
  }
  private void EnsureDib() {
    if (dib != IntPtr.Zero) return;
    IntPtr screen = Native.GetDC(IntPtr.Zero);
    try {
      memDc = Native.CreateCompatibleDC(screen);
      // A negative height makes the DIB top-down, so row y of the section matches row y of master.
      var bi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)), biWidth = w, biHeight = -masterH, biPlanes = 1, biBitCount = 32 };
      dib = CreateDIBSection(screen, ref bi, 0, out bits, IntPtr.Zero, 0);
      oldObj = Native.SelectObject(memDc, dib);
      Marshal.Copy(master, 0, bits, master.Length);
      // After the full copy the bottom slice sits where the tallest card puts it, so the first
      // Follow rewrites rows from this edge.
      curBottom = masterH - slice;                          // the master copy ends at the tallest height
    } finally { Native.ReleaseDC(IntPtr.Zero, screen); }
  }
  // lays the backdrop around the card: rows between the old and new bottom edge are refilled from the
  // master's flat middle row, the bottom slice follows the new edge, then one layered update.
  public void Follow(Rectangle card) {
    // UpdateLayeredWindow needs the handle, so nothing is built before the window exists.
    if (!this.IsHandleCreated) return;
    EnsureDib(); if (dib == IntPtr.Zero) return;
    // The window is cut to h rows from the top of the section. Rows below h stay in the DIB but
    // are not shown.
    int h = Math.Min(masterH, card.Height + pad * 2);
    // The bottom is kept at or below slice so the bottom slice never overlaps the top slice when
    // the card is short.
    int bottom = Math.Max(slice, h - slice);
    if (bottom != curBottom) {
      // The range starts at slice so the top edge rows are never touched, and it runs slice rows
      // past the larger of the old and new bottom, so the old bottom slice is overwritten with the
      // flat middle row.
      int from = Math.Max(slice, Math.Min(bottom, curBottom)), to = Math.Min(masterH, Math.Max(bottom, curBottom) + slice);
      // Every row in the range gets the master's row at index slice, the first flat middle row.
      for (int y = from; y < to; y++) Marshal.Copy(master, slice * stride, (IntPtr)((long)bits + (long)y * stride), stride);
      // The master's last slice rows are then placed at the new bottom. Rows beyond masterH are
      // skipped.
      for (int y = 0; y < slice && bottom + y < masterH; y++) Marshal.Copy(master, (masterH - slice + y) * stride, (IntPtr)((long)bits + (long)(bottom + y) * stride), stride);
      curBottom = bottom;
    }
    IntPtr screen = Native.GetDC(IntPtr.Zero);
    try {
      var sz = new Native.SIZE { cx = w, cy = h };
      // The window origin is pad up and left of the card, which matches where Build drew the card
      // inside the mask.
      var pt = new Native.POINT(0, 0); var pos = new Native.POINT(card.X - pad, card.Y - pad);
      // Format 1 (AC_SRC_ALPHA) uses the per-pixel alpha. Alpha 255 adds no extra fade, because
      // opacity is already baked into the mask.
      var blend = new Native.BLENDFUNCTION { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
      Native.UpdateLayeredWindow(Handle, screen, ref pos, ref sz, memDc, ref pt, 0, ref blend, Native.ULW_ALPHA);
    } finally { Native.ReleaseDC(IntPtr.Zero, screen); }
  }
  protected override void Dispose(bool disposing) {
    if (dib != IntPtr.Zero) {
      // The original object is selected back before the DIB is deleted, because a bitmap still
      // selected into a DC cannot be deleted.
      Native.SelectObject(memDc, oldObj);
      Native.DeleteObject(dib);
      Native.DeleteDC(memDc);
      dib = IntPtr.Zero;
    }
    base.Dispose(disposing);
  }
}
}
