using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace VramMonitorPortable
{
    /// <summary>
    /// Puts a premultiplied ARGB frame on a layered window with per-pixel alpha.
    /// </summary>
    internal static class AlphaWindow
    {
        private const uint UlwAlpha = 0x00000002;
        private const byte AcSrcOver = 0x00, AcSrcAlpha = 0x01;

        internal static bool Present(IntPtr window, Bitmap bitmap, Point location, byte alpha)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memoryDc = IntPtr.Zero, hBitmap = IntPtr.Zero, oldObject = IntPtr.Zero;
            try
            {
                memoryDc = CreateCompatibleDC(screenDc);
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                oldObject = SelectObject(memoryDc, hBitmap);
                var size = new NativeSize { Width = bitmap.Width, Height = bitmap.Height };
                var destination = new NativePoint { X = location.X, Y = location.Y };
                var source = new NativePoint();
                var blend = new BlendFunction { BlendOp = AcSrcOver, SourceConstantAlpha = alpha, AlphaFormat = AcSrcAlpha };
                return UpdateLayeredWindow(window, screenDc, ref destination, ref size, memoryDc, ref source, 0, ref blend, UlwAlpha);
            }
            finally
            {
                if (oldObject != IntPtr.Zero) SelectObject(memoryDc, oldObject);
                if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
                if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        private struct NativePoint { public int X, Y; }

        private struct NativeSize { public int Width, Height; }

        private struct BlendFunction { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);

        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr destinationDc, ref NativePoint destination, ref NativeSize size,
            IntPtr sourceDc, ref NativePoint source, uint colorKey, ref BlendFunction blend, uint flags);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr item);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteDC(IntPtr dc);
    }
}
