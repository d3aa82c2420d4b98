/*
 * Declares the COM interfaces and native structs that pass between the browser and the add-on's
 * helper object and band, so the add-on can implement them and call the browser's objects through
 * them. They are IUnknown-based vtable interfaces, so method order, PreserveSig and the
 * marshalling attributes decide the binary layout and must not change.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Atlassian.Excalibur {
  /// <summary>
  /// The COM declarations of the browser's object and band interfaces, as the Windows SDK declares
  /// them.
  /// </summary>
  [ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IObjectWithSite {
    /// <summary>
    /// With PreserveSig the HRESULT comes back as a plain int instead of an exception, and an
    /// implementer returns its own code.
    /// </summary>
    [PreserveSig]
    int SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
    [PreserveSig]
    int GetSite(ref Guid riid, out IntPtr ppvSite);
  }

  [ComImport, Guid("00000114-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleWindow {
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
  }

  /// <summary>
  /// Interop interfaces do not inherit vtable slots. This one therefore repeats the two IOleWindow
  /// methods first, in the same order, and IDeskBand below repeats all five before adding
  /// GetBandInfo.
  /// </summary>
  [ComImport, Guid("012DD920-7B26-11D0-8CA9-00A0C92DBFE8")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDockingWindow {
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    void ShowDW([MarshalAs(UnmanagedType.Bool)] bool fShow);
    void CloseDW(uint dwReserved);
    void ResizeBorderDW(IntPtr prcBorder, [MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite,
      [MarshalAs(UnmanagedType.Bool)] bool fReserved);
  }

  [ComImport, Guid("EB0FE172-1A3A-11D0-89B3-00A0C90A90AC")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDeskBand {
    void GetWindow(out IntPtr phwnd);
    void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    void ShowDW([MarshalAs(UnmanagedType.Bool)] bool fShow);
    void CloseDW(uint dwReserved);
    void ResizeBorderDW(IntPtr prcBorder, [MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite,
      [MarshalAs(UnmanagedType.Bool)] bool fReserved);
    void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO pdbi);
  }

  [ComImport, Guid("68284FAA-6A48-11D0-8C78-00C04FD918B4")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInputObject {
    void UIActivateIO(int fActivate, ref MSG msg);
    /// <summary>
    /// Both return their HRESULT directly: 0 for S_OK or 1 for S_FALSE. The band's tab handling
    /// relies on this to tell the browser whether it kept the key.
    /// </summary>
    [PreserveSig]
    int HasFocusIO();
    [PreserveSig]
    int TranslateAcceleratorIO(ref MSG msg);
  }

  [ComImport, Guid("F1DB8392-7331-11D0-8C99-00A0C92DBFE8")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInputObjectSite {
    void OnFocusChangeIS([MarshalAs(UnmanagedType.IUnknown)] object punkObj, int fSetFocus);
  }

  /// <summary>
  /// The COM IServiceProvider, not System.IServiceProvider.
  /// </summary>
  [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IServiceProvider {
    void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
  }

  /// <summary>
  /// CharSet.Unicode with ByValTStr and SizeConst 256 makes wszTitle an inline buffer of 256 UTF-16
  /// characters inside the struct, not a pointer.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct DESKBANDINFO {
    /// <summary>
    /// The mask names the fields the band is asked to fill. For example, MINSIZE | TITLE is 0x11
    /// and asks for only those two.
    /// </summary>
    public DBIM dwMask;
    public Point ptMinSize;
    public Point ptMaxSize;
    public Point ptIntegral;
    public Point ptActual;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string wszTitle;
    public DBIM dwModeFlags;
    public int crBkgnd;
  }

  [Flags]
  public enum DBIM : uint {
    MINSIZE = 0x0001,
    MAXSIZE = 0x0002,
    INTEGRAL = 0x0004,
    ACTUAL = 0x0008,
    TITLE = 0x0010,
    MODEFLAGS = 0x0020,
    BKCOLOR = 0x0040
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct MSG {
    public IntPtr hwnd;
    public uint message;
    /// <summary>
    /// wParam and lParam are pointer-sized, so the struct matches the native layout in both 32-bit
    /// and 64-bit processes.
    /// </summary>
    public nuint wParam;
    public IntPtr lParam;
    public uint time;
    public Point pt;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct RECT {
    public int left;
    public int top;
    public int right;
    public int bottom;
  }

  public static class ExplorerGUIDs {
    /// <summary>
    /// This is the service the browser window answers with itself in QueryService. Any other
    /// service id gets a COMException.
    /// </summary>
    public static readonly Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
    public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
  }

  /// <summary>
  /// The kinds of bar a band object registers as; they combine.
  /// </summary>
  [Flags]
  public enum BandObjectStyle : uint {
    /// <summary>
    /// These are single bits and can be or-ed together. For example, Vertical | ExplorerToolbar is
    /// 5.
    /// </summary>
    Vertical = 1,
    Horizontal = 2,
    ExplorerToolbar = 4,
    TaskbarToolBar = 8
  }
}
