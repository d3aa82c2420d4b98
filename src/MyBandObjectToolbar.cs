using System;
using System.Runtime.InteropServices;

namespace Atlassian.Excalibur {
  /// <summary>
  /// The add-on's sidebar. Once it has a browser it stores itself there as "sidebar", where the BHO
  /// finds it.
  /// </summary>
  [Guid("AE07101B-46D4-4a98-AF68-0333EA26E113")]
  [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
  [BandObject("Excalibur", BandObjectStyle.Vertical, HelpText = "Excalibur sidebar")]
  public class MyBandObjectToolbar : BandObject {
    public MyBandObjectToolbar() {
      Title = "Excalibur";
    }

    public override int SetSite(object pUnkSite) {
      int result = base.SetSite(pUnkSite);
      if (null != Explorer) {
        Explorer.PutProperty("sidebar", this);
        OnExplorerAttached(EventArgs.Empty);
      }
      return result;
    }

    /// <summary>
    /// Redraws the sidebar.
    /// </summary>
    public void RefreshSidebar() {
      Refresh();
    }
  }
}
