using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace LomoType
{
  /// <summary>
  /// Settings "关于" page: app logo, product name, description, version, site link and the "检查更新" button.
  /// Also hosts the hidden easter egg: tapping the logo three times within 2s toggles developer mode.
  /// </summary>
  public class AboutPanel : IDisposable
  {
    private readonly Func<string> _getCurrentVersion;
    private readonly Func<string> _getAvailableVersion;
    private readonly Action _checkForUpdates;
    private readonly Action _onToggleDeveloperMode;
    private readonly Font _font;

    private readonly TripleTapTracker _tapTracker = new TripleTapTracker(2000, 3);
    private Timer _tapTimer;
    private RoundedButton _updateBtn;
    /// <summary>2s ticker, refreshes the update button text once UpdateService has the latest
    /// version — this page is rebuilt on each switch to 关于 while the 后台静默检查更新 finishes
    /// well after the page builds, so a one-shot read at Build time would freeze on the
    /// 检查更新 CTA. Disposed when the page is rebuilt or the form closes.</summary>
    private Timer _updateBtnRefreshTimer;
    private bool _disposed;

    public AboutPanel(Func<string> getCurrentVersion, Func<string> getAvailableVersion,
                      Action checkForUpdates, Action onToggleDeveloperMode, Font font)
    {
      _getCurrentVersion = getCurrentVersion;
      _getAvailableVersion = getAvailableVersion;
      _checkForUpdates = checkForUpdates;
      _onToggleDeveloperMode = onToggleDeveloperMode;
      _font = font;
    }

    public Panel Build()
    {
      var panel = new Panel();
      int y = 40;

      // Load app.ico at its 96px size and wrap it into a 96px bitmap.
      Bitmap iconBmp = null;
      try
      {
        // A missing resource or a bad icon only leaves out the logo; the rest of the page still
        // lays out from y = 40.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LomoType.app.ico"))
        {
          if (s != null)
          {
            using (var icon = new Icon(s, 96, 96))
            {
              // The icon is copied into a new 96x96 bitmap, so the bitmap stays valid after the
              // icon is disposed.
              using (var iconImage = icon.ToBitmap())
                iconBmp = new Bitmap(iconImage, 96, 96);
            }
          }
        }
      }
      catch
      {
      }
      if (iconBmp != null)
      {
        var logo = new PictureBox
        {
          Image = iconBmp,
          SizeMode = PictureBoxSizeMode.AutoSize,
          BorderStyle = BorderStyle.None,
          Size = new Size(96, 96)
        };
        SettingsLayout.CenterHorizontally(panel, logo, y);
        logo.Click += (s, e) => OnIconClick();
        panel.Controls.Add(logo);
        // The 112 px step is the 96 px logo plus a 16 px gap; without a logo the title starts at
        // the top position instead.
        y += 112;
      }

      // Title 24pt bold.
      var name = new Label { Text = "LomoType", AutoSize = true, Font = UiTheme.Sized(_font, UiTheme.AppNameFontSize, FontStyle.Bold) };
      SettingsLayout.CenterHorizontally(panel, name, y);
      panel.Controls.Add(name);
      y += 58;

      var desc = new Label
      {
        Text = Strings.Get("about_app_description"),
        AutoSize = true,
        ForeColor = UiTheme.TextSubtle,
        Font = UiTheme.Sized(_font, UiTheme.SubtitleFontSize)
      };
      SettingsLayout.CenterHorizontally(panel, desc, y);
      panel.Controls.Add(desc);
      y += 30;

      var versionLabel = new Label
      {
        Text = Strings.Get("about_version").Replace("{version}", _getCurrentVersion?.Invoke() ?? ""),
        AutoSize = true,
        ForeColor = UiTheme.TextSubtle,
        Font = UiTheme.Bold(_font)
      };
      SettingsLayout.CenterHorizontally(panel, versionLabel, y);
      panel.Controls.Add(versionLabel);
      y += 26;

      var siteLink = new LinkLabel
      {
        Text = "https://www.product-home.example",
        AutoSize = true,
        Font = UiTheme.Sized(_font, UiTheme.DescFontSize)
      };
      SettingsLayout.CenterHorizontally(panel, siteLink, y);
      siteLink.LinkClicked += (s, e) =>
      {
        try { System.Diagnostics.Process.Start("https://www.product-home.example"); } catch { }
      };
      panel.Controls.Add(siteLink);
      y += 46;

      // A null or empty available version means no newer version is known, so the plain
      // check-update text is shown.
      string latestVersion = _getAvailableVersion?.Invoke();
      string buttonText = String.IsNullOrEmpty(latestVersion)
        ? Strings.Get("about_check_update_button")
        : Strings.Get("about_check_update_available").Replace("{version}", latestVersion);
      _updateBtn = new RoundedButton
      {
        Text = buttonText,
        AutoSize = true
      };
      SettingsLayout.CenterHorizontally(panel, _updateBtn, y);
      _updateBtn.Click += (s, e) => _checkForUpdates?.Invoke();
      // Background update check is silent (manual: false), so when the ticker sees the
      // version now non-empty while the label still reads "检查更新", flip it to the
      // "有可用版本 {version}" CTA. The 2000ms steady-state cost is just a string compare
      // per tick; ticker stops and disposes in Dispose() on page switch / close.
      _updateBtnRefreshTimer = new Timer { Interval = 2000 };
      // The tick runs on the UI thread (Windows Forms timer), so changing the button text and
      // position here needs no marshalling.
      _updateBtnRefreshTimer.Tick += (_, __) =>
      {
        string latest = _getAvailableVersion?.Invoke();
        if (string.IsNullOrEmpty(latest)) return;
        string expected = Strings.Get("about_check_update_available").Replace("{version}", latest);
        // Comparing with the expected text keeps the button from being moved and redrawn every 2 s
        // once it is current.
        if (_updateBtn.Text == expected) return;
        _updateBtn.Text = expected;
        // Re-anchor horizontally — the parent's CenterHorizontally computed before the text swap;
        // AutoSize grows the button and the new anchor needs to follow it.
        var p = _updateBtn.Parent;
        // Math.Max keeps the button from going to a negative Left when it is wider than its
        // parent.
        if (p != null) _updateBtn.Left = Math.Max(0, (p.ClientSize.Width - _updateBtn.Width) / 2);
      };
      _updateBtnRefreshTimer.Start();
      panel.Controls.Add(_updateBtn);

      return panel;
    }

    /// <summary>Triple click within 2s toggles developer mode.</summary>
    private void OnIconClick()
    {
      if (_tapTimer == null)
      {
        // The 250 ms timer only polls the tracker so it stops once the tap window has run out; the
        // toggle itself happens in Click.
        _tapTimer = new Timer { Interval = 250 };
        _tapTimer.Tick += (s, e) =>
        {
          if (!_tapTracker.IsArmed(Environment.TickCount))
          {
            _tapTimer.Stop();
          }
        };
      }
      // Environment.TickCount is in milliseconds, matching the 2000 ms window given to the
      // tracker.
      if (_tapTracker.Click(Environment.TickCount))
      {
        _tapTimer.Stop();
        _onToggleDeveloperMode?.Invoke();
      }
      else if (!_tapTimer.Enabled)
      {
        _tapTimer.Start();
      }
    }

    /// <summary>Stop both timers — _tapTimer (triple-click window) and _updateBtnRefreshTimer
    /// (2s UI refresh) — so the panel releases timer ownership before the next 关于 rebuild.</summary>
    public void Dispose()
    {
      // Both timers are Windows Forms timers; without stopping them, the refresh tick of an old
      // page would keep touching its button after the page is rebuilt.
      if (_disposed) return;
      _disposed = true;
      if (_tapTimer != null)
      {
        _tapTimer.Stop();
        _tapTimer.Dispose();
        _tapTimer = null;
      }
      if (_updateBtnRefreshTimer != null)
      {
        _updateBtnRefreshTimer.Stop();
        _updateBtnRefreshTimer.Dispose();
        _updateBtnRefreshTimer = null;
      }
    }
  }
}
