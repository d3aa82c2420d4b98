/*
 * Declares the interfaces a pluggable scheme passes through. A session stores a class factory
 * under a protocol name, and the factory creates one protocol object per load. The caller starts
 * that object with a sink, which receives the data and result reports. The caller then reads the
 * body until Read stops returning S_OK.
 */
using System;
using System.Runtime.InteropServices;

namespace Atlassian.Excalibur.Protocol {
  /// <summary>
  /// The URL moniker interfaces of urlmon.dll that a protocol handler needs, as the Windows SDK
  /// declares them.
  /// </summary>
  [ComImport, Guid("79EAC9E7-BAF9-11CE-8C82-00AA004BA90B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInternetSession {
    /// <summary>
    /// The patterns arrive as a single string passed by reference, with cPatterns giving their
    /// count.
    /// </summary>
    void RegisterNameSpace(IClassFactory classFactory, ref Guid rclsid,
      [MarshalAs(UnmanagedType.LPWStr)] string pwzProtocol, uint cPatterns,
      [MarshalAs(UnmanagedType.LPWStr)] ref string ppwzPatterns, uint dwReserved);
  }

  [ComImport, Guid("00000001-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IClassFactory {
    void CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, ref Guid riid,
      [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
  }

  /// <summary>
  /// IInternetProtocol below repeats these six methods first, in this order, because interop
  /// interfaces do not share inherited slots.
  /// </summary>
  [ComImport, Guid("79EAC9E3-BAF9-11CE-8C82-00AA004BA90B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInternetProtocolRoot {
    void Start([MarshalAs(UnmanagedType.LPWStr)] string szUrl, IInternetProtocolSink pOIProtSink,
      IntPtr pOIBindInfo, uint grfPI, IntPtr dwReserved);
    void Continue(IntPtr pProtocolData);
    void Abort(int hrReason, uint dwOptions);
    void Terminate(uint dwOptions);
    void Suspend();
    void Resume();
  }

  [ComImport, Guid("79EAC9E4-BAF9-11CE-8C82-00AA004BA90B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInternetProtocol {
    void Start([MarshalAs(UnmanagedType.LPWStr)] string szUrl, IInternetProtocolSink pOIProtSink,
      IntPtr pOIBindInfo, uint grfPI, IntPtr dwReserved);
    void Continue(IntPtr pProtocolData);
    void Abort(int hrReason, uint dwOptions);
    void Terminate(uint dwOptions);
    void Suspend();
    void Resume();
    /// <summary>
    /// Read keeps its HRESULT. 0 means more data may follow and 1 means the body is finished, and
    /// the browser window loops while it gets 0.
    /// </summary>
    [PreserveSig]
    int Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbRead);
    void Seek(long dlibMove, uint dwOrigin, out ulong plibNewPosition);
    void LockRequest(uint dwOptions);
    void UnlockRequest();
  }

  [ComImport, Guid("79EAC9E5-BAF9-11CE-8C82-00AA004BA90B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInternetProtocolSink {
    void Switch(IntPtr pProtocolData);
    void ReportProgress(uint ulStatusCode, [MarshalAs(UnmanagedType.LPWStr)] string szStatusText);
    /// <summary>
    /// Progress and total are byte counts. A body delivered whole reports both as its length, with
    /// the first and last flags set together.
    /// </summary>
    void ReportData(uint grfBSCF, uint ulProgress, uint ulProgressMax);
    void ReportResult(int hrResult, uint dwError, [MarshalAs(UnmanagedType.LPWStr)] string szResult);
  }
}
