/*
 * Browser helper object: once it is sited in a browser, it registers an "excalibur" URL namespace
 * handler at most once per process and hooks this thread's keyboard so Ctrl+Shift+B toggles a
 * sidebar band. A null site drops the browser reference and removes the hook. The static
 * screenshot overloads chain together. The path-returning one renders PNG bytes into memory, then
 * writes them to the temp folder under a name made from their MD5 hash. Register and Unregister
 * maintain the helper-object registry key during COM registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SHDocVw;

namespace Atlassian.Excalibur {
  [Guid("9AB12757-BDAF-4F9A-8DE8-413C3615590C")]
  // This BHO must be built for anycpu, or else it cannot load in a 64 bit Windows Explorer
  [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
  public  class BHO : IObjectWithSite {
    
    public delegate int KeyProc(int nCode, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Standard Windows hook id for keyboard message hooks.
    /// </summary>
    static int WH_KEYBOARD = 2;
    
    /// <summary>
    /// Static, so it is shared by every instance in the process. It is set only after
    /// RegisterNameSpace succeeds, so a failed attempt is retried on the next non-null SetSite.
    /// </summary>
    public static bool registeredProtocol = false;
    private object _pUnkSite;
    private IWebBrowser2 _webBrowser2;
    private Atlassian.Excalibur.Protocol.IInternetSession _session;
    private Atlassian.Excalibur.Protocol.EchoCF _classFactory;
    /// <summary>
    /// Holds the hook delegate so it stays reachable for as long as native code calls it.
    /// </summary>
    private KeyProc keyProc;
    /// <summary>
    /// Stays 0 when no hook was installed, because SetWindowsHookEx returns 0 on failure.
    /// </summary>
    private int _hHook;
    /// <summary>
    /// Each hook call reports a single key, so modifier state must be remembered between calls.
    /// </summary>
    private bool _ctrlKeyDown = false;
    private bool _shiftKeyDown = false;
    /// <summary>
    /// Shared hasher, used only to name screenshot files; callers lock it, as it is not thread-safe.
    /// </summary>
    private static System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

    // From http://msdn.microsoft.com/en-us/library/ms537178(VS.85).aspx

    [DllImport("user32.dll",CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
    public static extern int SetWindowsHookEx(int idHook, KeyProc lpfn, IntPtr hInstance, int threadId);
    
    [DllImport("user32.dll",CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	public static extern bool UnhookWindowsHookEx(int idHook);
    
    [DllImport("user32.dll",CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	public static extern int CallNextHookEx(int idHook, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("urlmon.dll", PreserveSig = false)]
    public static extern int CoInternetGetSession(IntPtr dwSessionMode, out Atlassian.Excalibur.Protocol.IInternetSession ppIInternetSession, IntPtr dwReserved);
	
    [DllImport("user32.dll")]
    public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
    
    [DllImport("user32.dll")]
    private static extern int MapVirtualKey(uint uCode, uint uMapType);

    public int SetSite(object pUnkSite) {
      if (null != pUnkSite) {
        _pUnkSite = pUnkSite;
        _webBrowser2 = (SHDocVw.IWebBrowser2)pUnkSite;
        
        if (!registeredProtocol) {
          try {
            // With PreserveSig false, a failing HRESULT throws, and the empty catch below swallows
            // it, leaving registeredProtocol false.
            CoInternetGetSession(IntPtr.Zero, out _session, IntPtr.Zero);
            Guid ICGUID = new Guid("79EAC9E4-BAF9-11CE-8C82-00AA004BA90B");
            _classFactory = new Atlassian.Excalibur.Protocol.EchoCF(typeof(Atlassian.Excalibur.Protocol.EchoProtocol));
            string pwzPatterns = null;
            // No filter patterns are passed (null pattern, count 0), so the factory serves the
            // whole "excalibur" scheme in this session.
            _session.RegisterNameSpace(_classFactory, ref ICGUID, "excalibur", 0, ref pwzPatterns, 0);
            registeredProtocol = true;

            // Make sure the sidebar is refreshed after registering the protocol.
            MyBandObjectToolbar sidebar =
            (MyBandObjectToolbar)_webBrowser2.GetProperty("sidebar");
            if (sidebar != null) {
              sidebar.RefreshSidebar();
            }
          } catch (Exception) {
          }
        }
       
        
        keyProc = new KeyProc(hotkeyListener);
        // Passing the current thread id limits the hook to keys sent to this browser thread.
        _hHook = SetWindowsHookEx(WH_KEYBOARD, keyProc, IntPtr.Zero, System.AppDomain.GetCurrentThreadId());

      } else {
        _webBrowser2 = null;
        if (0 != _hHook) {
          UnhookWindowsHookEx(_hHook);
        }
      }
      return 0;
    }

    int hotkeyListener(int nCode, IntPtr wParam, IntPtr lParam) {
      // Only nCode 0 is processed; every other code goes straight to CallNextHookEx.
      if (nCode == 0) {
        switch (wParam.ToInt32()) {
          case (int)Keys.ShiftKey:
            // Bit 31 of lParam is the transition flag. A release such as 0xC0000001 has it set, so
            // the flag clears; a press leaves it 0.
            if ((lParam.ToInt32() & 0x80000000) == 0) {
              _shiftKeyDown = true;
            } else {
              _shiftKeyDown = false;
            }
            break;
          case (int)Keys.ControlKey:
            if ((lParam.ToInt32() & 0x80000000) == 0) {
              _ctrlKeyDown = true;
            } else {
              _ctrlKeyDown = false;
            }
            break;
          case (int)Keys.B:
            if ((lParam.ToInt32() & 0x80000000) == 0) { // Key is down
              if (_ctrlKeyDown && _shiftKeyDown) {
                object barName = new Guid("AE07101B-46D4-4a98-AF68-0333EA26E113").ToString("B");
                MyBandObjectToolbar sidebar = _webBrowser2.GetProperty("sidebar") as MyBandObjectToolbar;
                // If no sidebar object is found, the bar is shown; otherwise its current
                // visibility is inverted.
                object afVisible = (sidebar == null ? true : !sidebar.Visible);
                object empty = null;
                _webBrowser2.ShowBrowserBar(ref barName, ref afVisible, ref empty);
              }
            }
            break;
        }
      }
      // Always chained, so the key still reaches the browser even after toggling the bar.
      return CallNextHookEx(WH_KEYBOARD, nCode, wParam, lParam);
    }
    
    public static string extractAndSaveScreenshot(IntPtr myHwnd, int x, int y, int width, int height) {
      return BHO.extractAndSaveScreenshot(myHwnd, x, y, width, height, false);
    }

    /// <summary>
    /// Returns the bare hash, while the file itself is temp\hash.png. Identical images map to the
    /// same name, and the file is overwritten.
    /// </summary>
    public static string extractAndSaveScreenshot(IntPtr myHwnd, int x, int y, int width, int height, bool fullWindow) {
      System.IO.MemoryStream m = new System.IO.MemoryStream();
      extractAndSaveScreenshot(myHwnd, x, y, width, height, m, fullWindow);
      byte[] bytes = m.ToArray();
      m = null;

      byte[] hash;
      lock (md5) {
        hash = md5.ComputeHash(bytes);
      }
      // BitConverter produces "0A-1B-..."; stripping the hyphens leaves 32 hex characters.
      string hashFileName = BitConverter.ToString(hash).Replace("-", ""); 
      string tempPath = System.IO.Path.GetTempPath();
      string path = System.IO.Path.Combine(tempPath, hashFileName + ".png");
        
      if (!System.IO.Directory.Exists(tempPath)) {
        System.IO.Directory.CreateDirectory(tempPath);
      }

      System.IO.File.WriteAllBytes(path, bytes);
      
      return hashFileName;
    }

    public static void extractAndSaveScreenshot(IntPtr myHwnd, int x, int y, 
      int width, int height, System.IO.Stream stream, bool fullWindow) {
      
      System.Drawing.Bitmap bitmap = GDI32.Window(myHwnd, fullWindow);

      // Crops only for a nonzero offset or a smaller request. Example: a 800x600 capture with
      // x=100 and width=800 gives a crop width of min(800, 700) = 700.
      if (x != 0 || y != 0 || width < bitmap.Width || height < bitmap.Height) {
        System.Drawing.Rectangle imgArea = new System.Drawing.Rectangle(x, y, 
          Math.Min(width, bitmap.Width - x), Math.Min(height, bitmap.Height - y));
        // Disposing the full bitmap after cloning keeps only the cropped copy alive.
        using (System.Drawing.Bitmap full = bitmap) {
          bitmap = full.Clone(imgArea, full.PixelFormat);
        }
      }

      bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
      
      bitmap.Dispose();
    }
    	

    public int GetSite(ref Guid riid, out IntPtr ppvSite) {
      // GetIUnknownForObject adds a reference, which the finally block releases.
      IntPtr punk = Marshal.GetIUnknownForObject(_pUnkSite);
      try {
        return Marshal.QueryInterface(punk, ref riid, out ppvSite);
      } finally {
        Marshal.Release(punk);
      }
    }

    [ComRegisterFunction]
    public static void Register(Type t) {
      string guidText = t.GUID.ToString("B");

      RegistryKey exp =
          Registry.LocalMachine.CreateSubKey(
              @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects");
      RegistryKey bho = exp.CreateSubKey(guidText);
      // NoExplorer=1 keeps the shell file explorer from loading this helper, so it loads only in
      // the browser.
      bho.SetValue("NoExplorer", 1);
    }

    [ComUnregisterFunction]
    public static void Unregister(Type t) {
      // Remove in both 32 and 64-bit registries (if 64-bit registry exists, delete fails on 32-bit only)
      string guidText = t.GUID.ToString("B");

      RegistryKey exp = Registry.LocalMachine.CreateSubKey(
              @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects");
      // Passing false means a missing key does not throw.
      exp.DeleteSubKey(guidText, false);
      // Repeats the delete under the 32-bit registry view.
      exp = Registry.LocalMachine.CreateSubKey(
              @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects");
      exp.DeleteSubKey(guidText, false);
    }
  }
}
