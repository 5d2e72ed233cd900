/*
 * Drives the launcher window through reflection: Field reads a private instance field, Call
 * invokes a private instance method, and Click fires a named button's OnClick. Each test builds
 * its own Launcher in a using block. Tests that change receipt.json or theme.json beside the test
 * binaries delete or restore that file in finally, so the next window built starts from the
 * shipped state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AldeTia.Update;
using Xunit;

// The launcher's window under Xvfb (DISPLAY must be set). None of these reach a MessageBox.
public class LauncherTests {
 static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
 static void Call(object o, string name, params object[] args) {
  // Unwrapping TargetInvocationException lets Assert.Throws and ThrowsAny match the exception the
  // private method threw rather than the reflection wrapper.
  try { o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); } catch (TargetInvocationException e) { throw e.InnerException; }
 }
 static void Click(Launcher l, string button) { Call(Field<LauncherButton>(l, button), "OnClick", EventArgs.Empty); }

 [Fact]
 public void TheWindowOpensWithTheStatusAndReleaseOfItsTrustAndReceipt() {
  // The receipt sits in .patch-state one folder above the test binaries, and the window shows its
  // version as the release text.
  string receipt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.patch-state/receipt.json");
  // The expected status depends on whether a trust.json resource was embedded in the launcher
  // assembly, so the test passes for either build.
  bool trusted = typeof(Launcher).Assembly.GetManifestResourceStream("trust.json") != null;
  Codec.Save(receipt, new Receipt { version = 7, digest = new string('0', 64) });
  try { using (Launcher l = new Launcher()) {
   Assert.Equal("Bản tài nguyên 7", Field<LauncherCanvas>(l, "canvas").ReleaseText);
   Assert.Equal(trusted ? "Sẵn sàng bắt đầu hành trình" : "Chưa cấu hình máy chủ cập nhật", Field<LauncherCanvas>(l, "canvas").Status);
  } } finally { File.Delete(receipt); }
  // With the receipt deleted, the release text falls back to the launcher assembly's version.
  using (Launcher l = new Launcher()) Assert.Equal("Launcher " + typeof(Launcher).Assembly.GetName().Version, Field<LauncherCanvas>(l, "canvas").ReleaseText);
 }

 [Fact]
 public void ArrangeScalesTheDesignByTheSmallerRatio() {
  using (Launcher l = new Launcher()) {
   LauncherButton play = Field<LauncherButton>(l, "heroPlay");
   l.ClientSize = new Size(1280, 760);
   Assert.Equal(new Rectangle(264, 344, 181, 53), play.Bounds);
   // At 1024x700 the width ratio 1024/1280 = 0.8 is smaller than the height ratio 700/760 ≈ 0.92,
   // so 0.8 is used: 264, 344, 181, 53 become 211.2, 275.2, 144.8, 42.4 and round to the expected
   // rectangle.
   l.ClientSize = new Size(1024, 700);
   Assert.Equal(0.8f, play.UiScale, 3);
   Assert.Equal(new Rectangle(211, 275, 145, 42), play.Bounds);
   // 72 * 0.8 = 57.6, which rounds to 58.
   Assert.Equal(58, Field<LauncherCanvas>(l, "canvas").Box(0, 0, 1, 72).Height);
   // The canvas passes a hit in the form's 6-pixel resize band on to the form (HTTRANSPARENT).
   l.Show(); LauncherCanvas canvas = Field<LauncherCanvas>(l, "canvas");
   // 0x84 is WM_NCHITTEST, and lParam packs the screen point with Y in the high 16 bits and X
   // masked to the low 16. WndProc takes the Message by ref, so Invoke writes the handled copy
   // back into m[0], and its Result is read from there.
   Func<int, int, int> hit = (x, y) => { Point p = l.PointToScreen(new Point(x, y)); object[] m = { Message.Create(canvas.Handle, 0x84, IntPtr.Zero, (IntPtr)((p.Y << 16) | (p.X & 0xffff))) };
    Call(canvas, "WndProc", m); return (int)((Message)m[0]).Result; };
   // x = 2 lies inside the resize band and x = 500 well away from it.
   Assert.Equal(-1, hit(2, 300)); Assert.NotEqual(-1, hit(500, 300));
  }
 }

 [Fact]
 public void SwitchingPagesShowsThatPagesButtons() {
  using (Launcher l = new Launcher()) {
   // A control of a form that was never shown reports Visible as false, so the page switch can
   // only be observed after Show.
   l.Show();
   LauncherCanvas canvas = Field<LauncherCanvas>(l, "canvas"); LauncherButton heroPlay = Field<LauncherButton>(l, "heroPlay");
   Click(l, "settingsTab");
   Assert.Equal("settings", canvas.Page);
   Assert.False(heroPlay.Visible);
   Assert.All(Field<System.Collections.Generic.List<LauncherButton>>(l, "settingsControls"), b => Assert.True(b.Visible));
   Assert.True(Field<LauncherButton>(l, "sideSettings").Selected);
   Click(l, "sideHome");
   Assert.True(heroPlay.Visible);
   // The second home control opens the news page, which hides the hero button and the settings
   // controls alike.
   Call(Field<System.Collections.Generic.List<LauncherButton>>(l, "homeControls")[1], "OnClick", EventArgs.Empty);
   Assert.Equal("news", canvas.Page);
   Assert.False(heroPlay.Visible);
   Assert.All(Field<System.Collections.Generic.List<LauncherButton>>(l, "settingsControls"), b => Assert.False(b.Visible));
  }
 }

 [Fact]
 public void ThemeFillsItsDefaultsAndABrokenOneKeepsTheOld() {
  // The shipped theme text is kept so finally can put it back for later tests.
  string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "theme.json"), shipped = File.ReadAllText(path);
  try { using (Launcher l = new Launcher()) {
   LauncherCanvas canvas = Field<LauncherCanvas>(l, "canvas");
   // A theme with only title and accent: the asserts show the title gains " Launcher" for the
   // window text, while the side caption and the background fall back to their defaults.
   File.WriteAllText(path, "{\"title\":\"Thử\",\"accent\":\"#112233\"}");
   Call(l, "LoadTheme");
   Assert.Equal("Thử Launcher", l.Text);
   Assert.Equal("Tru Tiên · 19 Class", Field<LauncherButton>(l, "sideHome").Caption);
   Assert.Equal(Color.FromArgb(0x11, 0x22, 0x33), canvas.Accent);
   Assert.Equal(ColorTranslator.FromHtml(new Settings().background), canvas.BackColor);
   LauncherTheme kept = canvas.Theme;
   // Truncated JSON makes LoadTheme throw, and the canvas must still hold the very same theme
   // object, so a failed load replaces nothing.
   File.WriteAllText(path, "{\"title\":");
   Assert.ThrowsAny<Exception>(() => Call(l, "LoadTheme"));
   Assert.Same(kept, canvas.Theme);
  } } finally { File.WriteAllText(path, shipped); }
 }
}
