/*
 * Drives the add-on through the browser window. Each test registers the add-on, opens and settles
 * a window, then closes it and unregisters, so registry state does not carry over between tests.
 */
using System.Windows.Forms;
using Browser;
using Xunit;

namespace Atlassian.Excalibur.Tests {
  public class BrowserTests {
    static BrowserWindow Open() {
      // Registration must come first, because the window's constructor reads the helper keys to
      // create the helpers.
      Program.Main(new[] { "register" });
      BrowserWindow window = new BrowserWindow();
      window.Show();
      AddOnTests.Settle();
      return window;
    }

    static void Close(BrowserWindow window) {
      window.Close();
      Program.Main(new[] { "unregister" });
    }

    [Fact]
    public void WindowCreatesTheBhoAndLoadsItsScheme() {
      BrowserWindow window = Open();
      try {
        Assert.IsType<BHO>(Assert.Single(window.Helpers));
        window.Navigate("excalibur:hello");
        Assert.Equal("hello", window.Page.Text);
        window.Navigate("nobody:hello");
        Assert.Equal("This page can't be loaded: nobody:hello", window.Page.Text);
      } finally {
        Close(window);
      }
    }

    /// <summary>
    /// Presses every key, then releases every key, so they act as one chord.
    /// </summary>
    static void Press(BrowserWindow window, params Keys[] keys) {
      foreach (Keys key in keys) {
        window.Key(key, false);
      }
      foreach (Keys key in keys) {
        window.Key(key, true);
      }
    }

    static bool SidebarShown(BrowserWindow window) {
      MyBandObjectToolbar sidebar = window.GetProperty("sidebar") as MyBandObjectToolbar;
      return sidebar != null && sidebar.Visible;
    }

    [Fact]
    public void CtrlShiftBShowsAndHidesTheSidebar() {
      BrowserWindow window = Open();
      try {
        // B alone and Ctrl+B must not create the sidebar.
        Press(window, Keys.B);
        Press(window, Keys.ControlKey, Keys.B);
        Assert.Null(window.GetProperty("sidebar"));
        Press(window, Keys.ControlKey, Keys.ShiftKey, Keys.B);
        Assert.True(SidebarShown(window));
        Press(window, Keys.ControlKey, Keys.ShiftKey, Keys.B);
        Assert.False(SidebarShown(window));
      } finally {
        Close(window);
      }
      // After the window is closed and the add-on unregistered, the chord must leave the sidebar
      // hidden.
      Press(window, Keys.ControlKey, Keys.ShiftKey, Keys.B);
      Assert.False(SidebarShown(window));
    }
  }
}
