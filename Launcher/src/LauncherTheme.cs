using System.Collections.Generic;
using System.Runtime.Serialization;
using AldeTia.Update;

/// <summary>
/// theme.json beside Launcher.exe. The JSON reader skips field initializers, so Defaults fills
/// whatever the file leaves out.
/// </summary>
[DataContract]
internal class LauncherTheme
{
    [DataMember] public string title, serverName, subtitle, accent, background, foreground, backgroundImage, logoImage, guideUrl, communityUrl, supportUrl;
    [DataMember] public List<NewsItem> news;

    public void Defaults()
    {
        Settings settings = new Settings();
        if (string.IsNullOrEmpty(accent)) accent = settings.accent;
        if (string.IsNullOrEmpty(background)) background = settings.background;
        if (string.IsNullOrEmpty(foreground)) foreground = settings.foreground;
        if (string.IsNullOrEmpty(title)) title = "Tru Tiên";
        if (string.IsNullOrEmpty(serverName)) serverName = "Tru Tiên · 19 Class";
        if (subtitle == null) subtitle = "Kiểm tra và cập nhật trước khi vào game";
        if (news == null) news = new List<NewsItem>();
    }
}

[DataContract]
internal class NewsItem
{
    [DataMember] public string title, date, text;
}
