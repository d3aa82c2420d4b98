/*
 * Copies a window's pixels into a new bitmap. It measures either the client area or the whole
 * window, takes the matching device context, and blits it into the bitmap's own device context as
 * a straight copy.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Atlassian.Excalibur {
  /// <summary>
  /// Captures windows with GDI.
  /// </summary>
  public class GDI32 {
    const int SRCCOPY = 0x00CC0020;

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
      IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    /// <summary>
    /// A new bitmap of the window's client area, or with fullWindow of the whole window.
    /// </summary>
    public static Bitmap Window(IntPtr hwnd, bool fullWindow) {
      RECT rect;
      if (fullWindow) {
        GetWindowRect(hwnd, out rect);
      } else {
        BHO.GetClientRect(hwnd, out rect);
      }
      // The size is the rect's right minus left and bottom minus top, so the bitmap is exactly as
      // large as the measured area.
      Bitmap bitmap = new Bitmap(rect.right - rect.left, rect.bottom - rect.top);
      // The DC must match the rect. The window DC covers the frame and title bar, while GetDC
      // covers only the client area, so both start at 0,0.
      IntPtr source = fullWindow ? GetWindowDC(hwnd) : GetDC(hwnd);
      using (Graphics g = Graphics.FromImage(bitmap)) {
        // GetHdc locks the Graphics, so ReleaseHdc must come before it is disposed.
        IntPtr target = g.GetHdc();
        BitBlt(target, 0, 0, bitmap.Width, bitmap.Height, source, 0, 0, SRCCOPY);
        g.ReleaseHdc(target);
      }
      // Each DC taken above is released once. The caller owns the returned bitmap and must dispose
      // it.
      ReleaseDC(hwnd, source);
      return bitmap;
    }
  }
}
