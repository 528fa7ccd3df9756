/*
 * Hosts a WebView2 browser in a user control, with a splash panel on top that shows progress or an
 * error with a retry button. RefreshPage gets a muted browser environment shared by all panes,
 * attaches the control to a per-slot profile, then navigates or reloads. NavigationStarted starts
 * a 45-second timer tied to the navigation id. NavigationFinished or NavigationTimedOut then
 * either hides the splash or calls ShowFailure. The website pane turns navigation to the game
 * entry page into a call to returnToGame, and Release makes later async continuations and events
 * do nothing.
 * Before the browser, RefreshPage waits for the game service, one wait shared by all panes;
 * Release also clears the asset cache.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class GamePane : UserControl
{
    /// <summary>
    /// The game service's origin, from YINHE_WORLD_ORIGIN where set; the pages are built from it.
    /// </summary>
    private static readonly string Origin = Environment.GetEnvironmentVariable("YINHE_WORLD_ORIGIN") ?? "https://galaxy.example/";
    public const string GameName = "银河世界";
    private static readonly string EntryPage = Origin + "prototypes/main_city_builder.html";
    private const string ProfileFolder = "WebView2Public";
    private static readonly Uri EntryAddress = new Uri(EntryPage);
    public static readonly Color WindowBackground = Color.FromArgb(11, 25, 34);
    public static readonly Color WindowForeground = Color.FromArgb(222, 240, 246);
    /// <summary>
    /// Static, so every pane uses one environment and user data folder; it is recreated only after
    /// a faulted or cancelled attempt.
    /// </summary>
    private static Task<CoreWebView2Environment> environmentTask;
    private readonly WebView2 game = new WebView2();
    private readonly Label message = new Label();
    private readonly Button retry = new Button();
    private readonly TableLayoutPanel splash = new TableLayoutPanel();
    private readonly Timer navigationTimeout = new Timer { Interval = 45000 };
    private readonly int slot;
    private readonly Action returnToGame;
    private bool connecting;
    private bool hasLoadedPage;
    private bool closing;
    /// <summary>
    /// Id of the navigation the timer is watching; completions with any other id are ignored.
    /// </summary>
    private ulong? navigationId;

    /// <summary>
    /// A pane is the website view exactly when it was given a returnToGame callback.
    /// </summary>
    private bool IsWebsite { get { return returnToGame != null; } }

    public GamePane(int slot, Func<Keys, bool> handleShortcut, Action returnToGame = null)
    {
        this.slot = slot;
        this.returnToGame = returnToGame;
        Dock = DockStyle.Fill;
        BackColor = WindowBackground;
        ForeColor = WindowForeground;
        game.Dock = DockStyle.Fill;
        game.DefaultBackgroundColor = BackColor;
        // Key presses in the browser go to the host's shortcut handler first; a true result keeps
        // the key from the page.
        game.KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (handleShortcut(e.KeyData)) e.SuppressKeyPress = true;
        };
        navigationTimeout.Tick += NavigationTimedOut;
        splash.Dock = DockStyle.Fill;
        splash.BackColor = BackColor;
        // Two 50% rows around two auto-sized rows centre the message and retry button vertically.
        splash.RowCount = 4;
        splash.ColumnCount = 1;
        splash.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        splash.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        splash.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        splash.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        splash.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        message.Anchor = AnchorStyles.None;
        message.AutoSize = true;
        message.Font = new Font("Microsoft YaHei UI", 13F);
        retry.Text = "重新连接";
        retry.Anchor = AnchorStyles.None;
        retry.AutoSize = true;
        retry.FlatStyle = FlatStyle.Flat;
        retry.Margin = new Padding(8);
        retry.Visible = false;
        retry.Click += delegate(object sender, EventArgs e)
        {
            RefreshPage();
        };
        splash.Controls.Add(message, 0, 1);
        splash.Controls.Add(retry, 0, 2);
        // The game is added before the splash, so the splash sits on top and covers the browser
        // until hidden.
        Controls.Add(game);
        Controls.Add(splash);
    }

    public void FocusPage()
    {
        // Focus goes to retry while an error shows, and to the browser only once its core exists
        // and the splash is hidden.
        if (retry.Visible) retry.Focus();
        else if (game.CoreWebView2 != null && !splash.Visible) game.Focus();
    }

    private static Task<CoreWebView2Environment> BrowserEnvironment()
    {
        if (environmentTask == null || environmentTask.IsFaulted || environmentTask.IsCanceled)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YinheWorld", ProfileFolder);
            environmentTask = CoreWebView2Environment.CreateAsync(null, root, new CoreWebView2EnvironmentOptions("--mute-audio"));
        }
        return environmentTask;
    }

    public async void RefreshPage()
    {
        // Blocks re-entry while an earlier call is still awaiting; finally clears the flag on
        // every path.
        if (connecting || IsDisposed || closing) return;
        connecting = true;
        retry.Visible = false;
        message.Text = IsWebsite ? "正在打开官网…" : "正在连接银河世界…";
        splash.Show();
        splash.BringToFront();
        try
        {
            // One wait is shared by all panes while it runs; a finished wait is never reused, so a
            // retry after failure probes the server again.
            if (serviceConnection == null || serviceConnection.IsCompleted)
                serviceConnection = WaitForService();
            var state = await serviceConnection;
            if (state != ServiceState.Ready)
                throw new InvalidOperationException("试玩服暂未就绪，请稍后重试。");
            var pending = BrowserEnvironment();
            if (IsDisposed || closing) return;
            if (game.CoreWebView2 == null)
            {
                var environment = await pending;
                // Each await can resume after Release or disposal, so this is checked again before
                // touching the controls.
                if (IsDisposed || closing) return;
                // Game slot 0 uses the default profile, while other slots and the website get
                // named profiles with separate storage, e.g. slot 2 gets "GameSlot3".
                if (!IsWebsite && slot == 0) await game.EnsureCoreWebView2Async(environment);
                else
                {
                    var options = environment.CreateCoreWebView2ControllerOptions();
                    options.ProfileName = IsWebsite ? "OfficialSite" : "GameSlot" + (slot + 1);
                    await game.EnsureCoreWebView2Async(environment, options);
                }
                if (IsDisposed || closing) return;
                game.CoreWebView2.IsMuted = true;
                game.CoreWebView2.Settings.AreDevToolsEnabled = false;
                game.CoreWebView2.Settings.IsStatusBarEnabled = false;
                game.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                // Handlers are attached only when the core is first created, because this block is
                // skipped once CoreWebView2 exists.
                game.NavigationStarting += NavigationStarted;
                game.NavigationCompleted += NavigationFinished;
            }
            if (IsDisposed || closing) return;
            var browser = game.CoreWebView2;
            // Cached assets are cleared before every navigation, retries included.
            await browser.Profile.ClearBrowsingDataAsync(AssetCache);
            // The Network domain is enabled first so the cache-disable call that follows takes
            // effect for this browser.
            await browser.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            await browser.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");
            if (IsDisposed || closing) return;
            // After a successful load a retry reloads the page; otherwise, on the first load or
            // after ShowFailure cleared the flag, it navigates to the start page.
            if (hasLoadedPage) browser.Reload();
            else browser.Navigate(IsWebsite ? Origin + "index.html" : EntryPage);
        }
        catch (Exception exception)
        {
            // A missing WebView2 runtime gets a fixed install prompt; any other error shows its
            // own message.
            if (!IsDisposed && !closing)
                ShowFailure(exception is WebView2RuntimeNotFoundException ? "请安装 Microsoft Edge WebView2 运行时，再重新连接。" : exception.Message);
        }
        finally
        {
            connecting = false;
        }
    }

    public Task Release()
    {
        // Turns later RefreshPage calls and navigation events into no-ops.
        // Later calls get the same task, so the clear runs once.
        closing = true;
        navigationTimeout.Stop();
        if (cleanupTask == null) cleanupTask = ClearAssetCache();
        return cleanupTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) navigationTimeout.Dispose();
        base.Dispose(disposing);
    }

    private void NavigationStarted(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (closing) return;
        Uri address;
        // Only scheme, authority and path are compared, so the entry page with any query string or
        // fragment also counts.
        if (IsWebsite && Uri.TryCreate(e.Uri, UriKind.Absolute, out address) &&
            address.Scheme == EntryAddress.Scheme && address.Authority == EntryAddress.Authority &&
            address.AbsolutePath == EntryAddress.AbsolutePath)
        {
            e.Cancel = true;
            // The navigation is cancelled now and the callback runs later through BeginInvoke,
            // after this handler returns.
            BeginInvoke((MethodInvoker)delegate { if (!closing) returnToGame(); });
            return;
        }
        navigationId = e.NavigationId;
        // Stop then Start restarts the 45-second countdown for each new navigation.
        navigationTimeout.Stop();
        navigationTimeout.Start();
    }

    private void NavigationFinished(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (closing || e.NavigationId != navigationId) return;
        navigationId = null;
        navigationTimeout.Stop();
        // On the website, a cancelled navigation after a page has already loaded just hides the
        // splash rather than showing an error.
        if (IsWebsite && hasLoadedPage && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            splash.Hide();
            return;
        }
        // Both transport failures and HTTP status 400 or above count as failure.
        if (!e.IsSuccess || e.HttpStatusCode >= 400)
        {
            ShowFailure(IsWebsite ? "暂时无法打开官网，请检查网络后重新连接。" : "暂时无法加载游戏页面，请检查网络后重新连接。");
            return;
        }
        hasLoadedPage = true;
        splash.Hide();
        if (Visible) game.Focus();
    }

    private void NavigationTimedOut(object sender, EventArgs e)
    {
        // Clearing the id makes NavigationFinished ignore the completion that follows Stop, so the
        // timeout message stays.
        navigationId = null;
        navigationTimeout.Stop();
        game.CoreWebView2.Stop();
        ShowFailure(IsWebsite ? "连接官网超时，请重新连接。" : "连接游戏超时，请重新连接。");
    }

    private void ShowFailure(string reason)
    {
        // Clearing this makes the next retry navigate afresh instead of reloading.
        hasLoadedPage = false;
        message.Text = reason;
        retry.Show();
        splash.Show();
        splash.BringToFront();
        if (Visible) retry.Focus();
    }
}
