// A stand-in for the SHDocVw interop assembly, built from Internet Explorer's type library on
// Windows, where the real one takes its place. It holds only the members the add-on calls.
using System.Runtime.InteropServices;

namespace SHDocVw {
  [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
  public interface IWebBrowser2 {
    void ShowBrowserBar(ref object pvaClsid, ref object pvarShow, ref object pvarSize);
    void PutProperty(string Property, object vtValue);
    object GetProperty(string Property);
  }
}
