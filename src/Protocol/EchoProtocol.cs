using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Atlassian.Excalibur.Protocol {
  /// <summary>
  /// The excalibur: handler. It echoes: excalibur:TEXT is answered with TEXT, UTF-8, as the body,
  /// all of it there once Start returns.
  /// </summary>
  [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
  public class EchoProtocol : IInternetProtocol {
    const int S_OK = 0;
    const int S_FALSE = 1;
    const uint BSCF_FIRSTDATANOTIFICATION = 0x01;
    const uint BSCF_LASTDATANOTIFICATION = 0x04;
    private byte[] _data = new byte[0];
    private int _position;

    public void Start(string szUrl, IInternetProtocolSink pOIProtSink, IntPtr pOIBindInfo, uint grfPI, IntPtr dwReserved) {
      _data = Encoding.UTF8.GetBytes(szUrl.Substring(szUrl.IndexOf(':') + 1));
      _position = 0;
      pOIProtSink.ReportData(BSCF_FIRSTDATANOTIFICATION | BSCF_LASTDATANOTIFICATION, (uint)_data.Length, (uint)_data.Length);
      pOIProtSink.ReportResult(S_OK, 0, null);
    }

    /// <summary>
    /// Hands out at most cb bytes; S_FALSE once all of the body has been read.
    /// </summary>
    public int Read(byte[] pv, uint cb, out uint pcbRead) {
      pcbRead = (uint)Math.Min(cb, _data.Length - _position);
      Array.Copy(_data, _position, pv, 0, pcbRead);
      _position += (int)pcbRead;
      return _position < _data.Length ? S_OK : S_FALSE;
    }

    // The data is all there after Start, so there is nothing to continue, lock, suspend or seek.
    public void Continue(IntPtr pProtocolData) {
    }

    public void Abort(int hrReason, uint dwOptions) {
    }

    public void Terminate(uint dwOptions) {
    }

    public void Suspend() {
      throw new NotImplementedException();
    }

    public void Resume() {
      throw new NotImplementedException();
    }

    public void Seek(long dlibMove, uint dwOrigin, out ulong plibNewPosition) {
      throw new NotImplementedException();
    }

    public void LockRequest(uint dwOptions) {
    }

    public void UnlockRequest() {
    }
  }
}
