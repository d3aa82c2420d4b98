using System;
using System.Runtime.InteropServices;

namespace Atlassian.Excalibur.Protocol {
  /// <summary>
  /// The class factory of a protocol handler: the browser calls CreateInstance each time it loads
  /// a URL of the scheme, and each call makes a new instance of the type given.
  /// </summary>
  [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
  public class EchoCF : IClassFactory {
    private Type _type;

    public EchoCF(Type type) {
      _type = type;
    }

    public void CreateInstance(object pUnkOuter, ref Guid riid, out object ppvObject) {
      ppvObject = Activator.CreateInstance(_type);
    }

    public void LockServer(bool fLock) {
    }
  }
}
