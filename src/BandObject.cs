using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using SHDocVw;

namespace Atlassian.Excalibur {
  #region COM Infrastructure

  /// <summary>
  /// Specify information about a DeskBand object.
  /// </summary>
  [System.AttributeUsageAttribute(System.AttributeTargets.Class)]
  public class BandObjectAttribute : System.Attribute {
    /// <summary>
    /// The band object style.
    /// </summary>
    public BandObjectStyle Style;

    /// <summary>
    /// The name of the band object.
    /// </summary>
    public string Name;

    /// <summary>
    /// Help Text
    /// </summary>
    public string HelpText;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public BandObjectAttribute() {
    }

    /// <summary>
    /// Create a new band object attribute, specifying the name and style.
    /// </summary>
    /// <param name="name">The name of the band object.</param>
    /// <param name="style">The style of the band object.</param>
    public BandObjectAttribute(string name, BandObjectStyle style) {
      Name = name;
      Style = style;
    }
  }
  #endregion

  /// <summary>
  /// Base class for band objects.
  /// </summary>
  public class BandObject : System.Windows.Forms.UserControl, IObjectWithSite, IDeskBand, IDockingWindow, IOleWindow, IInputObject {
    // Return codes
    const int E_NOTIMPL = unchecked((int)0x80004001);
    /// <summary>
    /// S_OK + 1, used below, is S_FALSE: the call succeeded but the answer is no, or the key was
    /// not handled.
    /// </summary>
    const int S_OK = 0;
    const int E_NOINTERFACE = unchecked((int)0x80004002);

    // Protected member variables
    protected IWebBrowser2 Explorer = null;
    protected IInputObjectSite BandObjectSite = null;

    /// <summary>
    /// Indicates that the Explorer object was attached.
    /// </summary>
    public event System.EventHandler ExplorerAttached;

    /// <summary>
    /// The title of the band object.
    /// </summary>
    [DefaultValue("")]
    [Browsable(true)]
    public string Title {
      get { return _title; }
      set { _title = value; }
    }
    private string _title = "";

    /// <summary>
    ///  Gets or sets the minimum size of a window. 
    /// </summary>
    [Browsable(true)]
    [DefaultValue(typeof(Size), "-1,-1")]
    public Size MinSize {
      get { return _minSize; }
      set { _minSize = value; }
    }
    /// <summary>
    /// The -1 defaults reach the host unchanged, because GetBandInfo always flags all three size
    /// fields as valid.
    /// </summary>
    private Size _minSize = new Size(-1, -1);

    /// <summary>
    /// Gets or sets the maximum size of a window. 
    /// </summary>
    [DefaultValue(typeof(Size), "-1,-1")]
    [Browsable(true)]
    public Size MaxSize {
      get { return _maxSize; }
      set { _maxSize = value; }
    }
    private Size _maxSize = new Size(-1, -1);

    /// <summary>
    /// Gets or sets the incremental size of a display object. 
    /// </summary>
    [Browsable(true)]
    [DefaultValue(typeof(Size), "-1,-1")]
    public Size IntegralSize {
      get { return _integralSize; }
      set { _integralSize = value; }
    }
    private Size _integralSize = new Size(-1, -1);

    /// <summary>
    /// Default constructor.
    /// </summary>
    public BandObject() {
      InitializeComponent();
    }

    // Component Designer generated code
    private void InitializeComponent() {
      this.SuspendLayout();

      // Turn on size constraints for the UserControl
      AutoSize = true;
      this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;

      this.Name = "BandObject";
      this.Size = new System.Drawing.Size(0, 0);
      
      this.ResumeLayout(false);
    }

    #region IDeskBand Members

    /// <summary>
    /// Provides information about the dimensions and display characteristics 
    /// of a band object contained in a Deskbar.
    /// </summary>
    /// <param name="dwBandID">Identifier of the band to be described.</param>
    /// <param name="dwViewMode">
    /// Flags that specify whether the band is displayed as horizontal, vertical or floating (external to the Deskbar). 
    /// </param>
    /// <param name="dbi">Address of a structure to receive the band object information.</param>
    public virtual void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO dbi) {
      // The host reads only the fields named in dwModeFlags, so a new field filled in here needs
      // its DBIM flag added as well.
      dbi.wszTitle = Title;
      
	  // With AutoSize and GrowAndShrink the Size follows the child controls, so the reported
	  // actual size tracks the content.
	  dbi.ptActual.X = this.Size.Width;
	  dbi.ptActual.Y = this.Size.Height;
	  
	  dbi.ptMaxSize.X = MaxSize.Width;
      dbi.ptMaxSize.Y = MaxSize.Height;
      
	  dbi.ptMinSize.X = MinSize.Width;
      dbi.ptMinSize.Y = MinSize.Height;
      
	  dbi.ptIntegral.X = IntegralSize.Width;
      dbi.ptIntegral.Y = IntegralSize.Height;
      
	  dbi.dwModeFlags = DBIM.MINSIZE | DBIM.MAXSIZE | DBIM.INTEGRAL | DBIM.ACTUAL |
        DBIM.TITLE;
    }

    #endregion

    #region IDockingWindow Members

    /// <summary>
    /// Shows or hides a dockable window.
    /// </summary>
    /// <param name="fShow">True to show or false to hide the window. </param>
    public virtual void ShowDW(bool fShow) {
      if (fShow) {
          Show();
      } else {
          Hide();
      }
    }

    /// <summary>
    /// Closes a window.
    /// </summary>
    /// <param name="dwReserved">Reserved must-be-zero value.</param>
    public virtual void CloseDW(uint dwReserved) {
      // Disposing here means the control and its window handle cannot be shown again once the host
      // has closed the band.
      Dispose(true);
    }

    /// <summary>
    /// Notifies a band object that its border space has changed.
    /// </summary>
    /// <param name="prcBorder">Address of a RECT structure used to supply the pixel coordinates of the border, in screen coordinates. </param>
    /// <param name="punkToolbarSite">Address of the caller's IUnknown interface. </param>
    /// <param name="fReserved">Reserved must-be-zero value.</param>
    public virtual void ResizeBorderDW(IntPtr prcBorder, object punkToolbarSite, bool fReserved) {
      // No-op
    }

    #endregion

    #region IOleWindow Members

    /// <summary>
    /// Gets the window handle of the DockingWindow or UIWindow object. 
    /// This method can be used to get the handle of all DockingWindow and UIWindow objects so that they can participate in the shell's context sensitive help mode.
    /// </summary>
    /// <param name="phwnd">Address of the variable that receives the window handle. </param>
    public virtual void GetWindow(out IntPtr phwnd) {
      // Reading Handle creates the window if it does not exist yet, so the host always receives a
      // handle.
      phwnd = Handle;
    }

    /// <summary>
    /// Determines whether context-sensitive help mode should be entered during an in-place activation session.
    /// </summary>
    /// <param name="fEnterMode">True if help mode should be entered; false if it should be exited.</param>
    public virtual void ContextSensitiveHelp(bool fEnterMode) {
      // No-op
    }

    #endregion

    #region IObjectWithSite Members

    /// <summary>
    /// Provides the site's IUnknown pointer to the object.
    /// </summary>
    /// <param name="pUnkSite">Pointer to the IUnknown interface of the site managing this object. This parameter can be NULL.</param>
    /// <returns></returns>
    public virtual int SetSite(object pUnkSite) {
      // Both previous references are released before the new site is taken; a null site only
      // releases and attaches nothing.
      if (null != BandObjectSite) {
        Marshal.ReleaseComObject(BandObjectSite);
        BandObjectSite = null;
      }

      if (null != Explorer) {
        Marshal.ReleaseComObject(Explorer);
        Explorer = null;
      }

      if (null != pUnkSite) {
        BandObjectSite = pUnkSite as IInputObjectSite;
        if (null != BandObjectSite) {
          // Tells the site the band now holds the focus, the second argument being nonzero.
          BandObjectSite.OnFocusChangeIS(this, 1);
        }

        if (null != BandObjectSite) {
          IServiceProvider psp = BandObjectSite as IServiceProvider;
          // The browser is requested through the site's service provider under the IWebBrowserApp
          // service id; Explorer stays null if the result is not an IWebBrowser2.
          Guid iid = ExplorerGUIDs.IID_IWebBrowserApp;
          Guid riid = ExplorerGUIDs.IID_IUnknown;

          // A COMException leaves Explorer null, so subclasses must expect a null Explorer after
          // SetSite.
          try {
            object objExplorer;
            psp.QueryService(ref iid, ref riid, out objExplorer);
            Explorer = objExplorer as IWebBrowser2;
          } catch (COMException) {
            // Explorer's probably not initialized yet
          }
        }
      }
      // S_OK is returned even when no browser was found.
      return S_OK;
    }

    /// <summary>
    /// Retrieves the object previously set into the site with SetSite.
    /// </summary>
    /// <param name="riid">Reference to the IID of the interface that the caller wants returned in ppvSite.</param>
    /// <param name="ppvSite">Pointer to a pointer variable that receives the interface pointer requested in riid. </param>
    /// <returns></returns>
    public virtual int GetSite(ref Guid riid, out IntPtr ppvSite) {
      // GetIUnknownForObject adds a reference that the finally releases; QueryInterface adds its
      // own reference for the caller.
      IntPtr punkSite = Marshal.GetIUnknownForObject(BandObjectSite);
      try {
        return Marshal.QueryInterface(punkSite, ref riid, out ppvSite);
      } finally {
        Marshal.Release(punkSite);
      }
    }
    #endregion

    #region IInputObject Members

    /// <summary>
    /// Enables a client object to give focus to an input object, or to take focus away from an input object.
    /// </summary>
    /// <param name="fActivate">True if the object is activating; false if it is deactivating.</param>
    /// <param name="Msg">Look up the MSG structure in the Platform SDK.</param>
    public virtual void UIActivateIO(int fActivate, ref MSG Msg) {
      // No-op
    }

    /// <summary>
    /// Determines whether one of the object's windows has the keyboard focus.
    /// </summary>
    /// <returns></returns>
    public virtual int HasFocusIO() {
      // S_OK when the focus is in this control or a child, S_FALSE otherwise.
      return ContainsFocus ? S_OK : S_OK + 1;
    }

    /// <summary>
    /// Enables the object to process keyboard accelerators before the browser processes the message.
    /// </summary>
    /// <param name="msg">Look up the MSG structure in the Platform SDK.</param>
    /// <returns></returns>
    public virtual int TranslateAcceleratorIO(ref MSG msg) {
      const int WM_KEYDOWN = 0x0100;

      // Only key-down messages are examined; everything else goes back to the browser.
      if (msg.message == WM_KEYDOWN) {
        switch (msg.wParam) {
          case (uint)Keys.Tab: // Tab or Shift-Tab to traverse controls
          case (uint)Keys.F6: {
            // Only Shift on its own reverses direction; Ctrl+Shift+Tab still moves forward.
            bool forward = Control.ModifierKeys != Keys.Shift;
            // Wrap is off, so past the last or first control this returns false and the key falls
            // through to the browser, letting the focus leave the band.
            if (SelectNextControl(ActiveControl, forward, true, true, false)) {
              return S_OK;
            }
            break;
          }
        }
      }

      // S_FALSE tells the browser the message was not handled and it should process it.
      return S_OK + 1;
    }

    #endregion

    #region protected methods

    /// <summary>
    /// Subclasses call this to raise ExplorerAttached; it does nothing when there are no
    /// subscribers.
    /// </summary>
    protected virtual void OnExplorerAttached(EventArgs ea) {
      if (ExplorerAttached != null) {
        ExplorerAttached(this, ea);
      }
    }

    #endregion

    #region Registration

    /// <summary>
    /// Writes what the browser reads to list a band class that carries a BandObjectAttribute; a
    /// class without it is left alone.
    /// </summary>
    [ComRegisterFunction]
    public static void Register(Type t) {
      BandObjectAttribute band = (BandObjectAttribute)Attribute.GetCustomAttribute(t, typeof(BandObjectAttribute));
      if (band == null) {
        return;
      }
      string guidText = t.GUID.ToString("B");
      RegistryKey clsid = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + guidText);
      clsid.SetValue(null, band.Name);
      clsid.SetValue("HelpText", band.HelpText ?? "");
      RegistryKey categories = clsid.CreateSubKey("Implemented Categories");
      if ((band.Style & BandObjectStyle.Vertical) != 0) {
        categories.CreateSubKey("{00021493-0000-0000-C000-000000000046}");
      }
      if ((band.Style & BandObjectStyle.Horizontal) != 0) {
        categories.CreateSubKey("{00021494-0000-0000-C000-000000000046}");
      }
      if ((band.Style & BandObjectStyle.TaskbarToolBar) != 0) {
        categories.CreateSubKey("{00021492-0000-0000-C000-000000000046}");
      }
      if ((band.Style & BandObjectStyle.ExplorerToolbar) != 0) {
        Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer\Toolbar").SetValue(guidText, band.Name);
      }
    }

    [ComUnregisterFunction]
    public static void Unregister(Type t) {
      if (!Attribute.IsDefined(t, typeof(BandObjectAttribute))) {
        return;
      }
      string guidText = t.GUID.ToString("B");
      Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + guidText, false);
      Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer\Toolbar").DeleteValue(guidText, false);
    }

    #endregion
  }
}
