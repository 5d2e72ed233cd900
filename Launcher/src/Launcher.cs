/*
 * Shows a borderless WinForms launcher window whose buttons are placed on a fixed 1280×760 design
 * grid and scaled to the real canvas size. Update, repair and play work runs on a background
 * worker. The constructor builds every button through ButtonAt, decodes the embedded update
 * settings, loads the theme and wires the worker and window events. Play or repair clicks go
 * through Run, which records the mode in launch, disables the action buttons and starts the
 * worker. The worker's DoWork drives an Engine while holding its lock, and progress and completion
 * events come back to the UI thread to update the status, re-enable buttons and refresh the
 * release label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AldeTia.Update;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;

internal class Launcher : Form
{
    private readonly LauncherCanvas canvas = new LauncherCanvas { Dock = DockStyle.Fill };
    private readonly BackgroundWorker worker = new BackgroundWorker();
    /// <summary>
    /// Design-space rectangle for each button; Arrange converts these into real bounds whenever the
    /// form or canvas resizes.
    /// </summary>
    private readonly Dictionary<LauncherButton, Rectangle> layout = new Dictionary<LauncherButton, Rectangle>();
    /// <summary>
    /// Buttons whose visibility Page ties to the home page; settingsControls below are tied to the
    /// settings page and are also disabled while the worker runs.
    /// </summary>
    private readonly List<LauncherButton> homeControls = new List<LauncherButton>();
    private readonly List<LauncherButton> settingsControls = new List<LauncherButton>();
    private LauncherButton play, heroPlay, repair, homeTab, newsTab, settingsTab, sideHome, sideNews, sideSettings;
    /// <summary>
    /// Decoded from the embedded resource; stays null when the resource is absent, and DoWork then
    /// throws before building a feed.
    /// </summary>
    private Settings trust;
    private LauncherTheme skin;
    /// <summary>
    /// Written by Run before the worker starts and read both in DoWork and in the completion
    /// message; true runs a game session, false seals resources.
    /// </summary>
    private bool launch;
    private string root;

    public Launcher()
    {
        root = IOPath.GetFullPath(IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        Text = "Tru Tiên Launcher";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1024, 640);
        AutoScaleMode = AutoScaleMode.None;
        Icon = Icon.ExtractAssociatedIcon(typeof(Launcher).Assembly.Location);
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // Caps the size at the 1280×760 design size but keeps a 32-pixel margin inside the primary
        // working area; a 1366×728 area gives 1280×696.
        ClientSize = new Size(Math.Min(1280, work.Width - 32), Math.Min(760, work.Height - 32));
        Font = new Font("Segoe UI", 10f);
        Controls.Add(canvas);

        homeTab = ButtonAt("Trang chủ", 242, 17, 100, 40, () => Page("home"));
        newsTab = ButtonAt("Tin tức", 350, 17, 91, 40, () => Page("news"));
        settingsTab = ButtonAt("Cài đặt", 449, 17, 92, 40, () => Page("settings"));
        ButtonAt("—", 1198, 7, 24, 27, () => WindowState = FormWindowState.Minimized);
        ButtonAt("□", 1223, 7, 24, 27, () => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized);
        ButtonAt("×", 1248, 7, 26, 27, () => Close());

        sideHome = ButtonAt("Tru Tiên · 19 Class", 12, 132, 202, 66, () => Page("home"), "play", "Sẵn sàng khám phá");
        sideNews = ButtonAt("Tin tức & cập nhật", 15, 265, 194, 44, () => Page("news"), "news");
        sideSettings = ButtonAt("Cài đặt launcher", 15, 316, 194, 44, () => Page("settings"), "settings");
        ButtonAt("Thư mục game", 15, 367, 194, 44, OpenGameFolder, "folder");
        // Both heroPlay and play call Run(true), but only heroPlay is in homeControls, so only it
        // hides on other pages.
        heroPlay = ButtonAt("VÀO GAME", 264, 344, 181, 53, () => Run(true)); heroPlay.Primary = true; homeControls.Add(heroPlay);
        homeControls.Add(ButtonAt("Xem tất cả tin tức  →", 1010, 485, 230, 28, () => Page("news")));
        // The URL is read from skin at click time, so links from a reloaded theme take effect
        // without rebuilding the buttons.
        ButtonAt("Hướng dẫn", 246, 576, 322, 82, () => OpenLink(skin.guideUrl, "Hướng dẫn"), "news", "Khởi đầu hành trình của bạn").Card = true;
        ButtonAt("Cộng đồng", 580, 576, 322, 82, () => OpenLink(skin.communityUrl, "Cộng đồng"), "community", "Kết nối cùng các tiên hữu").Card = true;
        ButtonAt("Hỗ trợ", 914, 576, 343, 82, () => OpenLink(skin.supportUrl, "Hỗ trợ"), "support", "Đồng hành trên mọi hành trình").Card = true;
        play = ButtonAt("VÀO GAME", 246, 695, 166, 48, () => Run(true)); play.Primary = true;
        repair = ButtonAt("Sửa lỗi game", 801, 695, 142, 46, () => Run(false), "repair");
        ButtonAt("Cài đặt", 949, 695, 121, 46, () => Page("settings"), "settings");
        ButtonAt("Thư mục", 1075, 695, 139, 46, OpenGameFolder, "folder");
        settingsControls.Add(ButtonAt("Mở theme.json", 280, 305, 185, 39, EditTheme, "folder"));
        settingsControls.Add(ButtonAt("Tải lại giao diện", 481, 305, 192, 39, ReloadTheme, "settings"));
        settingsControls.Add(ButtonAt("Kiểm tra / sửa lỗi", 280, 470, 225, 41, () => Run(false), "repair"));

        using (Stream trustStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("trust.json"))
        {
            if (trustStream != null)
            {
                using (MemoryStream buffer = new MemoryStream()) { trustStream.CopyTo(buffer); trust = Codec.Decode<Settings>(buffer.ToArray()); }
            }
        }
        // Must follow the ButtonAt calls, because LoadTheme colours every button in layout and
        // sets sideHome's caption; an exception here leaves the constructor and reaches Main.
        LoadTheme();
        Page("home");
        SetStatus(trust == null ? "Chưa cấu hình máy chủ cập nhật" : "Sẵn sàng bắt đầu hành trình", false);

        worker.WorkerReportsProgress = true;
        // Runs off the UI thread; anything thrown here arrives as e.Error in RunWorkerCompleted
        // instead of crashing the form.
        worker.DoWork += (s, e) =>
        {
            if (trust == null || string.IsNullOrEmpty(trust.publicKeyXml))
                throw new Exception("Chưa cấu hình host hoặc khóa ký.");
            HttpFeed feed = new HttpFeed(trust.baseUrl);
            // An empty contentKey passes null; a non-empty value that is not valid Base64 throws
            // and is reported as a failed run.
            Engine engine = new Engine(root, feed, trust.publicKeyXml,
                (message, percent) => worker.ReportProgress(percent, message),
                string.IsNullOrEmpty(trust.contentKey) ? null : Convert.FromBase64String(trust.contentKey));
            // The lock is held across stopping, optional preparation and the session or seal, and
            // is released when the using block ends even on failure.
            using (engine.Lock())
            {
                engine.EnsureStopped();
                if (trust.autoPrepare)
                    ServerPreparation.Wait(feed, message => worker.ReportProgress(0, message));
                if (launch)
                    engine.RunSession(IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "PatcherGuard.exe"));
                else
                    engine.SealAtRest();
            }
        };
        // Clamps the reported percent to 0–100 before the canvas draws it.
        worker.ProgressChanged += (s, e) => { canvas.Progress = Math.Min(100, Math.Max(0, e.ProgressPercentage)); SetStatus((string)e.UserState, false); };
        worker.RunWorkerCompleted += (s, e) =>
        {
            // Re-enables exactly the buttons Run disabled, on both the success and the error path.
            canvas.Busy = false; play.Enabled = heroPlay.Enabled = repair.Enabled = true;
            foreach (LauncherButton control in settingsControls) control.Enabled = true;
            if (e.Error != null) { SetStatus(e.Error.Message, true); MessageBox.Show(this, e.Error.Message, "Không thể hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            else { canvas.Progress = 100; SetStatus(launch ? "Đã thoát game · Sẵn sàng chơi tiếp" : "Đã kiểm tra · Tài nguyên sẵn sàng", false); }
            // A run may have written a new receipt, so the release label is re-read after every
            // run.
            ReadRelease();
        };
        // Closing is refused while the worker is busy, so the engine lock and session are never
        // cut off by the window closing.
        FormClosing += (s, e) => { if (worker.IsBusy) { e.Cancel = true; SetStatus("Hãy thoát game và chờ hoàn tất xử lý trước khi đóng launcher.", false); } };
        Resize += (s, e) => Arrange();
        canvas.Resize += (s, e) => Arrange();
        // A left press in the top 72 design units releases mouse capture and sends
        // WM_NCLBUTTONDOWN with HTCAPTION, so Windows drags the borderless window as if its title
        // bar were pressed.
        canvas.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left && e.Y < canvas.Box(0, 0, 1, 72).Height) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
        canvas.MouseDoubleClick += (s, e) => { if (e.Y < canvas.Box(0, 0, 1, 72).Height) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
        // Run last so the release label and button bounds reflect the canvas as finally built.
        ReadRelease();
        Arrange();
    }

    private LauncherButton ButtonAt(string caption, int x, int y, int w, int h, Action action, string glyph = "", string detail = "")
    {
        // Background depends on design position: y ≥ 695 gets the bottom-bar shade, otherwise x ≥
        // 226 with y ≥ 72 gets the content shade; repair at (801,695) gets the first, sideNews at
        // (15,265) keeps the default.
        LauncherButton button = new LauncherButton { Caption = caption, Detail = detail, Glyph = glyph, AccessibleName = caption, TabStop = true }; if (y >= 695) button.BackColor = Color.FromArgb(27, 29, 36); else if (x >= 226 && y >= 72) button.BackColor = Color.FromArgb(22, 25, 31);
        button.Click += (s, e) => action();
        layout.Add(button, new Rectangle(x, y, w, h));
        canvas.Controls.Add(button);
        return button;
    }

    private void Arrange()
    {
        foreach (var pair in layout)
        {
            Rectangle r = pair.Value;
            // One uniform scale, the smaller axis ratio, so buttons keep their proportions; a
            // 1024×640 canvas gives min(0.8, 0.842) = 0.8.
            pair.Key.UiScale = Math.Min(canvas.Width / 1280f, canvas.Height / 760f);
            pair.Key.Bounds = canvas.Box(r.X, r.Y, r.Width, r.Height);
        }
        canvas.Invalidate();
    }

    private void Page(string page)
    {
        canvas.Page = page;
        foreach (LauncherButton control in homeControls) control.Visible = page == "home";
        foreach (LauncherButton control in settingsControls) control.Visible = page == "settings";
        // sideHome stays selected on every page, while the tab and side pairs track the current
        // page.
        sideHome.Selected = true; homeTab.Selected = page == "home"; newsTab.Selected = sideNews.Selected = page == "news"; settingsTab.Selected = sideSettings.Selected = page == "settings";
        canvas.Invalidate(true);
    }
    private void SetStatus(string message, bool failed) { canvas.Status = message; canvas.Failed = failed; canvas.AccessibleDescription = message; canvas.Invalidate(); }
    private void Run(bool start)
    {
        // Ignores clicks while a run is active, so launch cannot change under a running DoWork.
        if (worker.IsBusy) return;
        launch = start; canvas.Busy = true; canvas.Progress = 0; canvas.Failed = false;
        play.Enabled = heroPlay.Enabled = repair.Enabled = false; foreach (LauncherButton control in settingsControls) control.Enabled = false;
        SetStatus("Đang kiểm tra bản cập nhật…", false);
        worker.RunWorkerAsync();
    }
    private void ReadRelease()
    {
        string fallback = typeof(Launcher).Assembly.GetName().Version.ToString();
        // Any failure resolving or reading the receipt falls back to showing the launcher assembly
        // version.
        try { string receipt = Security.Resolve(root, ".patch-state/receipt.json"); canvas.ReleaseText = IOFile.Exists(receipt) ? "Bản tài nguyên " + Codec.Read<Receipt>(receipt).version : "Launcher " + fallback; }
        catch { canvas.ReleaseText = "Launcher " + fallback; }
        canvas.Invalidate();
    }
    private void LoadTheme()
    {
        string path = IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "theme.json");
        // A missing theme.json yields a default theme; Defaults then fills unset fields before the
        // colour strings are parsed.
        LauncherTheme theme = IOFile.Exists(path) ? Codec.Read<LauncherTheme>(path) : new LauncherTheme();
        theme.Defaults();
        Color accent = ColorTranslator.FromHtml(theme.accent); Color background = ColorTranslator.FromHtml(theme.background);
        Color foreground = ColorTranslator.FromHtml(theme.foreground);
        Image heroImage = null;
        if (!string.IsNullOrEmpty(theme.backgroundImage))
        {
            string art = Security.Resolve(AppDomain.CurrentDomain.BaseDirectory, theme.backgroundImage);
            using (Image raw = Image.FromFile(art))
            {
                // Rejects images larger than 8192 pixels on either side; the Bitmap copy lets the
                // file be released when raw is disposed.
                if (raw.Width > 8192 || raw.Height > 8192)
                    throw new InvalidDataException("Ảnh nền quá lớn");
                heroImage = new Bitmap(raw);
            }
        }
        Image mark = null;
        try
        {
            if (!string.IsNullOrEmpty(theme.logoImage))
                using (Image raw = Image.FromFile(Security.Resolve(AppDomain.CurrentDomain.BaseDirectory, theme.logoImage)))
                {
                    if (raw.Width > 8192 || raw.Height > 8192)
                        throw new InvalidDataException("Logo quá lớn");
                    mark = new Bitmap(raw);
                }
        }
        catch
        {
            if (heroImage != null) heroImage.Dispose();
            throw;
        }
        // Each new image is assigned before the old one is disposed, so the canvas never points at
        // a disposed image.
        Image oldHero = canvas.Hero;
        canvas.Hero = heroImage;
        if (oldHero != null) oldHero.Dispose();
        Image oldMark = canvas.Logo;
        canvas.Logo = mark;
        if (oldMark != null) oldMark.Dispose();
        skin = theme;
        canvas.Theme = skin; canvas.Accent = accent; canvas.BackColor = background; Text = skin.title + " Launcher"; sideHome.Caption = skin.serverName;
        foreach (LauncherButton control in layout.Keys) { control.Accent = accent; control.ForeColor = foreground; }
        canvas.Invalidate(true);
    }
    private void ReloadTheme()
    {
        // Unlike the constructor's call, reload errors are shown in a message box and the current
        // theme stays in place.
        try { LoadTheme(); SetStatus("Đã tải lại giao diện", false); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Không đọc được giao diện", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    private void EditTheme()
    {
        // The path is quoted so a base directory containing spaces reaches Notepad as one
        // argument.
        try { Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = "\"" + IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "theme.json") + "\"", UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }
    private void OpenGameFolder()
    {
        try { Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }
    private void OpenLink(string value, string name)
    {
        Uri uri;
        // Accepts only absolute https URLs without user info; an empty, relative or http value
        // shows a hint about theme.json instead of opening anything.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))
        { MessageBox.Show(this, "Chưa có liên kết " + name.ToLowerInvariant() + ". Bạn có thể cấu hình liên kết HTTPS trong theme.json.", name, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    protected override void WndProc(ref Message m)
    {
        // The base handler runs first, and its result is only overridden when it reported the
        // client area.
        base.WndProc(ref m);
        const int hitTest = 0x84, client = 1, left = 10, right = 11, top = 12, topLeft = 13, topRight = 14, bottom = 15,
            bottomLeft = 16, bottomRight = 17, border = 6;
        if (m.Msg == hitTest && WindowState == FormWindowState.Normal && (int)m.Result == client)
        {
            // lParam packs the screen x in the low 16 bits and y in the high 16 bits; the short
            // casts keep negative coordinates on monitors left of or above the primary.
            long lParam = m.LParam.ToInt64(); Point p = PointToClient(new Point((short)(lParam & 0xffff), (short)((lParam >> 16) & 0xffff)));
            bool west = p.X < border, east = p.X >= ClientSize.Width - border, north = p.Y < border,
                 south = p.Y >= ClientSize.Height - border;
            // Within 6 pixels of an edge the point is reported as a resize border, with corners
            // taking precedence; a point 3 pixels from both the top and left edges becomes
            // topLeft.
            m.Result = new IntPtr(north ? (west ? topLeft : east ? topRight : top) : south ? (west ? bottomLeft : east ? bottomRight : bottom) : west ? left : east ? right : client);
        }
    }
    protected override void Dispose(bool disposing) { if (disposing) worker.Dispose(); base.Dispose(disposing); }
    [STAThread]
    static int Main(string[] args)
    {
        // Returns 0 after the message loop ends normally, or 1 after showing the message of any
        // exception thrown while building or running the form.
        try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher()); return 0; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Tru Tiên Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
