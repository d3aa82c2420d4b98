/*
 * Exercises the add-on's parts directly, without a browser. It covers registry registration of the
 * helper object and the sidebar, the band's info and tab handling, the echo scheme served through
 * its class factory into a recording sink, and a screenshot that is cut, hashed and saved. Tests
 * that show forms call Settle first, so windows have painted before they are read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Atlassian.Excalibur;
using Atlassian.Excalibur.Protocol;
using Microsoft.Win32;
using Xunit;

// Windows Forms and the registry are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Atlassian.Excalibur.Tests {
  public class AddOnTests {
    /// <summary>
    /// Pumps messages ten times with 20 ms pauses, about 200 ms in all, so that newly shown windows
    /// paint and queued events run. The browser tests use it too.
    /// </summary>
    public static void Settle() {
      for (int i = 0; i < 10; i++) {
        Application.DoEvents();
        System.Threading.Thread.Sleep(20);
      }
    }

    [Fact]
    public void BhoRegistersItselfAsBrowserHelperObject() {
      string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" +
        typeof(BHO).GUID.ToString("B");
      BHO.Register(typeof(BHO));
      try {
        using (RegistryKey bho = Registry.LocalMachine.OpenSubKey(key)) {
          Assert.Equal(1, bho.GetValue("NoExplorer"));
        }
      } finally {
        BHO.Unregister(typeof(BHO));
      }
      // After Unregister the key must be gone, and a second Unregister on the now-absent key must
      // not throw.
      Assert.Null(Registry.LocalMachine.OpenSubKey(key));
      BHO.Unregister(typeof(BHO));
    }

    [Fact]
    public void SidebarRegistersAsVerticalBar() {
      string key = @"CLSID\" + typeof(MyBandObjectToolbar).GUID.ToString("B");
      BandObject.Register(typeof(MyBandObjectToolbar));
      try {
        using (RegistryKey clsid = Registry.ClassesRoot.OpenSubKey(key)) {
          // The class key's default value is the band's name, and Implemented Categories holds
          // exactly one category key, compared ignoring case.
          Assert.Equal("Excalibur", clsid.GetValue(null));
          Assert.Equal(new[] { "{00021493-0000-0000-C000-000000000046}" },
            clsid.OpenSubKey("Implemented Categories").GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
        }
      } finally {
        BandObject.Unregister(typeof(MyBandObjectToolbar));
      }
      Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
      // Registering the base class itself must write nothing under its CLSID.
      BandObject.Register(typeof(BandObject));
      Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + typeof(BandObject).GUID.ToString("B")));
    }

    [Fact]
    public void GetBandInfoReportsTitleSizesAndFlags() {
      BandObject band = new BandObject {
        Title = "Band", MinSize = new Size(10, 20), MaxSize = new Size(300, 400), IntegralSize = new Size(1, 2)
      };
      DESKBANDINFO info = new DESKBANDINFO();
      // Fields that were not set come back zero, so ptActual is 0,0. dwModeFlags holds the five
      // DBIM bits 1|2|4|8|0x10, which is 0x1F.
      band.GetBandInfo(0, 0, ref info);
      Assert.Equal("Band", info.wszTitle);
      Assert.Equal(new[] { new Point(10, 20), new Point(300, 400), new Point(1, 2), new Point(0, 0) },
        new[] { info.ptMinSize, info.ptMaxSize, info.ptIntegral, info.ptActual });
      Assert.Equal(DBIM.MINSIZE | DBIM.MAXSIZE | DBIM.INTEGRAL | DBIM.ACTUAL | DBIM.TITLE, info.dwModeFlags);
    }

    [Fact]
    public void TabMovesThroughTheBandThenLeavesIt() {
      using (Form form = new Form()) {
        BandObject band = new BandObject();
        TextBox first = new TextBox(), second = new TextBox { Top = 30 };
        band.Controls.AddRange(new Control[] { first, second });
        form.Controls.Add(band);
        form.Show();
        band.ActiveControl = first;
        MSG tab = new MSG { message = 0x0100, wParam = (nuint)Keys.Tab };
        MSG other = new MSG { message = 0x0100, wParam = (nuint)Keys.A };
        // With focus on the first box, tab moves it to the second and returns 0. From the last
        // box, tab returns 1 so focus can leave the band, and any other key also gets 1.
        Assert.Equal(0, band.TranslateAcceleratorIO(ref tab));
        Assert.Same(second, band.ActiveControl);
        Assert.Equal(1, band.TranslateAcceleratorIO(ref tab));
        Assert.Equal(1, band.TranslateAcceleratorIO(ref other));
      }
    }

    /// <summary>
    /// Keeps the last flags, total length and result it was given. Result starts at -1, so a
    /// missing ReportResult stays visible.
    /// </summary>
    class Sink : IInternetProtocolSink {
      public uint Flags, Length;
      public int Result = -1;
      public void Switch(IntPtr pProtocolData) { }
      public void ReportProgress(uint ulStatusCode, string szStatusText) { }
      public void ReportData(uint grfBSCF, uint ulProgress, uint ulProgressMax) { Flags = grfBSCF; Length = ulProgressMax; }
      public void ReportResult(int hrResult, uint dwError, string szResult) { Result = hrResult; }
    }

    /// <summary>
    /// Creates the handler through the factory, as the browser does, and checks its concrete type
    /// before starting it.
    /// </summary>
    static IInternetProtocol Start(string url, Sink sink) {
      Guid iid = typeof(IInternetProtocol).GUID;
      object handler;
      new EchoCF(typeof(EchoProtocol)).CreateInstance(null, ref iid, out handler);
      IInternetProtocol protocol = Assert.IsType<EchoProtocol>(handler);
      protocol.Start(url, sink, IntPtr.Zero, 0, IntPtr.Zero);
      return protocol;
    }

    [Fact]
    public void EchoProtocolAnswersTheUrlTextInPieces() {
      Sink sink = new Sink();
      IInternetProtocol protocol = Start("excalibur:hello", sink);
      // "hello" is five bytes, so the flags are 1|4 = 5, the total is 5 and the result is 0.
      Assert.Equal(new uint[] { 5, 5, 0 }, new uint[] { sink.Flags, sink.Length, (uint)sink.Result });
      byte[] buffer = new byte[3];
      uint read;
      // Reading 3 of 5 bytes leaves 2 and returns 0. The next read gets min(3, 2) = 2 bytes,
      // reaches the end and returns 1.
      Assert.Equal(0, protocol.Read(buffer, 3, out read));
      Assert.Equal("hel", Encoding.UTF8.GetString(buffer, 0, (int)read));
      Assert.Equal(1, protocol.Read(buffer, 3, out read));
      Assert.Equal("lo", Encoding.UTF8.GetString(buffer, 0, (int)read));

      // An empty body makes the very first read return 0 bytes and 1.
      protocol = Start("excalibur:", sink);
      Assert.Equal(1, protocol.Read(buffer, 3, out read));
      Assert.Equal(0u, read);
    }

    [Fact]
    public void ScreenshotIsCutFromTheWindowAndNamedByItsMd5() {
      Color green = Color.FromArgb(10, 200, 30);
      // A borderless form, so its whole 300 by 200 area is client area filled with the one color.
      using (Form form = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = green, Size = new Size(300, 200) }) {
        form.Show();
        Settle();
        // Cuts 100 by 50 pixels at 10,20. The returned name must be 32 uppercase hex digits.
        string name = BHO.extractAndSaveScreenshot(form.Handle, 10, 20, 100, 50);
        Assert.Matches("^[0-9A-F]{32}$", name);
        string path = Path.Combine(Path.GetTempPath(), name + ".png");
        byte[] png = File.ReadAllBytes(path);
        File.Delete(path);
        // The name is the MD5 of the saved PNG bytes, rendered as hex.
        Assert.Equal(name, BitConverter.ToString(MD5.Create().ComputeHash(png)).Replace("-", ""));
        using (Bitmap image = new Bitmap(new MemoryStream(png))) {
          Assert.Equal(new Size(100, 50), image.Size);
          // The bottom-right pixel, at 99,49, being the form color shows that the cut lies inside
          // the client area.
          Assert.Equal(green.ToArgb(), image.GetPixel(99, 49).ToArgb());
        }
        // Rectangles past the edge are clipped: x 250 plus width 100 on a 300-wide client leaves a
        // width of 50. A width of 400 from 0 gives the whole client area.
        Assert.Equal(new Size(50, 10), Capture(form, 250, 0, 100, 10).Size);
        Assert.Equal(form.ClientSize, Capture(form, 0, 0, 400, 200).Size);
      }
    }

    /// <summary>
    /// Uses the overload that writes into the stream, then reads the image back from it.
    /// </summary>
    static Bitmap Capture(Form form, int x, int y, int width, int height) {
      MemoryStream stream = new MemoryStream();
      BHO.extractAndSaveScreenshot(form.Handle, x, y, width, height, stream, false);
      return new Bitmap(stream);
    }
  }
}
