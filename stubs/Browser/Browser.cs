// A stand-in for Internet Explorer: the browser's part in loading the add-on and no more. With
// "register" or "unregister" it does regasm's part; without arguments it opens a window that creates
// the registered browser helper objects, hosts browser bars and loads URLs through the protocol
// handlers registered in its session.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Atlassian.Excalibur;
using Atlassian.Excalibur.Protocol;
using Microsoft.Win32;
using SHDocVw;

namespace Browser {
  public static class Program {
    [STAThread]
    public static void Main(string[] args) {
      if (args.Length == 0) {
        Application.Run(new BrowserWindow());
      } else if (args[0] == "register") {
        Regasm(typeof(ComRegisterFunctionAttribute));
      } else if (args[0] == "unregister") {
        Regasm(typeof(ComUnregisterFunctionAttribute));
      }
    }

    /// <summary>
    /// For each public class of the add-on, calls the first method marked with the attribute found
    /// up its class hierarchy, with the class.
    /// </summary>
    static void Regasm(Type attribute) {
      foreach (Type t in typeof(BHO).Assembly.GetExportedTypes()) {
        for (Type c = t; t.IsClass && c != null; c = c.BaseType) {
          MethodInfo method = Array.Find(c.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Static | BindingFlags.DeclaredOnly), m => m.IsDefined(attribute, false));
          if (method != null) {
            method.Invoke(null, new object[] { t });
            break;
          }
        }
      }
    }

    /// <summary>
    /// The add-on's class with the CLSID, or null.
    /// </summary>
    public static Type AddOnClass(Guid clsid) {
      return Array.Find(typeof(BHO).Assembly.GetExportedTypes(), t => t.IsClass && t.GUID == clsid);
    }
  }

  /// <summary>
  /// The process's one session, shared by all its windows: RegisterNameSpace keeps the factory by
  /// scheme.
  /// </summary>
  [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
  public class Session : IInternetSession {
    public readonly Dictionary<string, IClassFactory> Factories =
      new Dictionary<string, IClassFactory>(StringComparer.OrdinalIgnoreCase);

    public void RegisterNameSpace(IClassFactory classFactory, ref Guid rclsid, string pwzProtocol,
      uint cPatterns, ref string ppwzPatterns, uint dwReserved) {
      Factories[pwzProtocol] = classFactory;
    }
  }

  /// <summary>
  /// A browser window with an address box and a page area; the site of the add-on's objects.
  /// </summary>
  public class BrowserWindow : Form, IWebBrowser2, IInputObjectSite, Atlassian.Excalibur.IServiceProvider,
    IInternetProtocolSink {
    const string HelpersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
    static readonly Session session = new Session();
    public readonly TextBox Address = new TextBox { Dock = DockStyle.Top };
    public readonly Label Page = new Label { Dock = DockStyle.Fill };
    public readonly List<IObjectWithSite> Helpers = new List<IObjectWithSite>();
    readonly Dictionary<string, object> properties = new Dictionary<string, object>();
    readonly Dictionary<Guid, IDeskBand> bars = new Dictionary<Guid, IDeskBand>();

    [DllImport("urlmon.dll")]
    static extern void SetInternetSession(IntPtr pSession);

    [DllImport("user32.dll")]
    static extern void DeliverKey(int virtualKey, int released);

    static BrowserWindow() {
      SetInternetSession(Marshal.GetComInterfaceForObject(session, typeof(IInternetSession)));
    }

    public BrowserWindow() {
      Text = "Browser";
      Size = new Size(800, 600);
      KeyPreview = true;
      Controls.Add(Page);
      Controls.Add(Address);
      Address.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Navigate(Address.Text); };
      KeyDown += (s, e) => Key(e.KeyCode, false);
      KeyUp += (s, e) => Key(e.KeyCode, true);
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(HelpersKey)) {
        foreach (string name in key == null ? new string[0] : key.GetSubKeyNames()) {
          Type helper = Program.AddOnClass(new Guid(name));
          if (helper != null) {
            Helpers.Add((IObjectWithSite)Activator.CreateInstance(helper));
          }
        }
      }
      foreach (IObjectWithSite helper in Helpers) {
        helper.SetSite(this);
      }
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      foreach (IObjectWithSite helper in Helpers) {
        helper.SetSite(null);
      }
      base.OnFormClosed(e);
    }

    /// <summary>
    /// Hands a key-down or key-up to the keyboard hooks.
    /// </summary>
    public void Key(Keys key, bool released) {
      DeliverKey((int)key, released ? 1 : 0);
    }

    /// <summary>
    /// Loads the URL through the handler registered for its scheme and shows the body.
    /// </summary>
    public void Navigate(string url) {
      IClassFactory factory;
      int colon = url.IndexOf(':');
      if (colon < 0 || !session.Factories.TryGetValue(url.Substring(0, colon), out factory)) {
        Page.Text = "This page can't be loaded: " + url;
        return;
      }
      Guid iid = typeof(IInternetProtocol).GUID;
      object handler;
      factory.CreateInstance(null, ref iid, out handler);
      IInternetProtocol protocol = (IInternetProtocol)handler;
      protocol.Start(url, this, IntPtr.Zero, 0, IntPtr.Zero);
      MemoryStream body = new MemoryStream();
      byte[] buffer = new byte[4096];
      uint read;
      int result;
      do {
        result = protocol.Read(buffer, (uint)buffer.Length, out read);
        body.Write(buffer, 0, (int)read);
      } while (result == 0);
      protocol.Terminate(0);
      Page.Text = Encoding.UTF8.GetString(body.ToArray());
    }

    public object GetProperty(string Property) {
      object value;
      properties.TryGetValue(Property, out value);
      return value;
    }

    public void PutProperty(string Property, object vtValue) {
      properties[Property] = vtValue;
    }

    /// <summary>
    /// Shows or hides a registered bar at the window's side, creating it and giving it its site the
    /// first time.
    /// </summary>
    public void ShowBrowserBar(ref object pvaClsid, ref object pvarShow, ref object pvarSize) {
      Guid clsid = new Guid((string)pvaClsid);
      IDeskBand bar;
      if (!bars.TryGetValue(clsid, out bar)) {
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid.ToString("B") + @"\Implemented Categories")) {
          Type type = key == null ? null : Program.AddOnClass(clsid);
          if (type == null) {
            return;
          }
          bars[clsid] = bar = (IDeskBand)Activator.CreateInstance(type);
        }
        ((IObjectWithSite)bar).SetSite(this);
        DESKBANDINFO info = new DESKBANDINFO();
        bar.GetBandInfo(0, 0, ref info);
        Control band = (Control)bar;
        band.Dock = DockStyle.Fill;
        Panel side = new Panel { Dock = DockStyle.Left, Width = 200 };
        side.Controls.Add(band);
        side.Controls.Add(new Label { Text = info.wszTitle, Dock = DockStyle.Top });
        Controls.Add(side);
      }
      bool show = (bool)pvarShow;
      ((Control)bar).Parent.Visible = show;
      bar.ShowDW(show);
    }

    public void OnFocusChangeIS(object punkObj, int fSetFocus) {
    }

    /// <summary>
    /// The browser itself is the one service: IWebBrowserApp.
    /// </summary>
    public void QueryService(ref Guid guidService, ref Guid riid, out object ppvObject) {
      if (guidService != ExplorerGUIDs.IID_IWebBrowserApp) {
        throw new COMException("Unknown service", unchecked((int)0x80004002));
      }
      ppvObject = this;
    }

    // Navigate reads the body once Start has returned, so the reports need no answer.
    public void Switch(IntPtr pProtocolData) {
    }

    public void ReportProgress(uint ulStatusCode, string szStatusText) {
    }

    public void ReportData(uint grfBSCF, uint ulProgress, uint ulProgressMax) {
    }

    public void ReportResult(int hrResult, uint dwError, string szResult) {
    }
  }
}
