using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WindowFuneral
{
    /// <summary>
    /// The 32-bit premultiplied ARGB surface that UpdateLayeredWindow wants.
    ///
    /// This keeps one DIB section whose memory IS the bitmap, with a memory DC for
    /// UpdateLayeredWindow and a Graphics over the same pixels for drawing.
    /// </summary>
    internal sealed class LayeredSurface : IDisposable
    {
        private IntPtr memDc;
        private IntPtr dib;
        private IntPtr oldBitmap;
        private Bitmap bitmap;
        private Graphics graphics;
        private Size size;

        public Graphics Graphics { get { return graphics; } }
        public Bitmap Bitmap { get { return bitmap; } }

        /// <summary>Only reallocates when the size changes, so callers can ask on every pass.</summary>
        public void Ensure(Size wanted)
        {
            // A zero-sized DIB section cannot be created, so an empty size is rejected before
            // anything is released.
            if (wanted.Width <= 0 || wanted.Height <= 0)
                throw new ArgumentException("empty surface");
            if (graphics != null && wanted == size) return;

            Release();
            memDc = Native.CreateCompatibleDC(IntPtr.Zero);

            // Top-down: a negative height puts row 0 at the top, so the DIB rows match the Bitmap's rows.
            Native.BITMAPINFOHEADER header = new Native.BITMAPINFOHEADER();
            header.biSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            header.biWidth = wanted.Width;
            header.biHeight = -wanted.Height;
            header.biPlanes = 1;
            header.biBitCount = 32;

            IntPtr pixels;
            dib = Native.CreateDIBSection(memDc, ref header, 0, out pixels, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero || pixels == IntPtr.Zero)
            {
                // Leaves the surface empty, so Present returns false until a later Ensure
                // succeeds.
                Release();
                throw new OutOfMemoryException("CreateDIBSection failed");
            }
            oldBitmap = Native.SelectObject(memDc, dib);
            // The Bitmap wraps the DIB's pixel memory without copying it. The stride is 4 bytes
            // per pixel, so a 300-pixel row takes 1200 bytes; at 32 bits a row is always
            // DWORD-aligned.
            bitmap = new Bitmap(wanted.Width, wanted.Height, wanted.Width * 4,
                PixelFormat.Format32bppPArgb, pixels);
            graphics = Graphics.FromImage(bitmap);
            size = wanted;
        }

        /// <summary>Composites the bitmap at virtual-screen coordinates.</summary>
        public bool Present(IntPtr hwnd, Point location, byte opacity)
        {
            if (graphics == null) return false;
            graphics.Flush(FlushIntention.Sync);     // flush drawing before the DC reads the pixels

            Native.POINT dest = new Native.POINT { X = location.X, Y = location.Y };
            Native.POINT source = new Native.POINT();
            Native.SIZE extent = new Native.SIZE { cx = size.Width, cy = size.Height };
            // SourceConstantAlpha scales every pixel's alpha: 255 shows the surface as drawn, 128
            // at about half.
            Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION {
                BlendOp = Native.AC_SRC_OVER, SourceConstantAlpha = opacity, AlphaFormat = Native.AC_SRC_ALPHA };

            // Source point (0,0) with the full extent sends the whole surface. The colour key 0 is
            // unused with ULW_ALPHA.
            return Native.UpdateLayeredWindow(hwnd, IntPtr.Zero, ref dest, ref extent,
                memDc, ref source, 0, ref blend, Native.ULW_ALPHA);
        }

        private void Release()
        {
            // Graphics and Bitmap go first, because they point into the DIB memory that
            // DeleteObject frees.
            if (graphics != null) { graphics.Dispose(); graphics = null; }
            if (bitmap != null) { bitmap.Dispose(); bitmap = null; }

            // The old bitmap is selected back because GDI does not delete a bitmap that is still
            // selected into a DC.
            if (memDc != IntPtr.Zero && oldBitmap != IntPtr.Zero) Native.SelectObject(memDc, oldBitmap);
            if (dib != IntPtr.Zero) { Native.DeleteObject(dib); dib = IntPtr.Zero; }
            if (memDc != IntPtr.Zero) { Native.DeleteDC(memDc); memDc = IntPtr.Zero; }
            oldBitmap = IntPtr.Zero;
            size = Size.Empty;
        }

        public void Dispose() { Release(); }
    }
}
