using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class GamePane : UserControl
{
    public static readonly Color WindowBackground = Color.FromArgb(11, 25, 34);
    public static readonly Color WindowForeground = Color.FromArgb(222, 240, 246);
    private const string Origin = "https://game.example/";
    public const string GameName = "银河世界";
    private const string EntryPage = Origin + "prototypes/main_city_builder.html";
    private const string ProfileFolder = "WebView2Public";
    private const int ProbeTimeoutMs = 5500;
    private const CoreWebView2BrowsingDataKinds AssetCache =
        CoreWebView2BrowsingDataKinds.DiskCache |
        CoreWebView2BrowsingDataKinds.CacheStorage;

    private static Task<ServiceState> serviceConnection;
    private static Task<CoreWebView2Environment> environmentTask;

    private readonly int slot;
    private readonly WebView2 game = new WebView2();
    private readonly Label message = new Label();
    private readonly Button retry = new Button();
    private readonly TableLayoutPanel splash = new TableLayoutPanel();
    private bool connecting;
    private Task cleanupTask;

    public bool IsClosing { get { return cleanupTask != null; } }

    public GamePane(int slot)
    {
        this.slot = slot;
        Dock = DockStyle.Fill;
        BackColor = WindowBackground;
        ForeColor = WindowForeground;

        game.Dock = DockStyle.Fill;
        game.DefaultBackgroundColor = BackColor;

        splash.Dock = DockStyle.Fill;
        splash.BackColor = BackColor;
        splash.RowCount = 4;
        splash.ColumnCount = 1;
        splash.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        splash.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        splash.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        splash.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        splash.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        message.Anchor = AnchorStyles.None;
        message.AutoSize = true;
        message.Font = new Font("Microsoft YaHei UI", 13);
        message.Text = "正在连接银河世界…";

        retry.Text = "重新连接";
        retry.Anchor = AnchorStyles.None;
        retry.AutoSize = true;
        retry.FlatStyle = FlatStyle.Flat;
        retry.Margin = new Padding(8);
        retry.Visible = false;
        retry.Click += async delegate { await EnterGame(); };

        splash.Controls.Add(message, 0, 1);
        splash.Controls.Add(retry, 0, 2);
        Controls.Add(game);
        Controls.Add(splash);
    }

    private enum ServiceState { Offline, Starting, Ready }

    public async void Start()
    {
        await EnterGame();
    }

    public void FocusGame()
    {
        // Focus goes to the browser only once the page has loaded and the splash is hidden.
        if (game.CoreWebView2 != null && !splash.Visible) game.Focus();
    }

    private static async Task<ServiceState> Probe()
    {
        var request = (HttpWebRequest)WebRequest.Create(Origin + "ready");
        // A redirect is not followed; its status is not OK, so it counts as Starting.
        request.AllowAutoRedirect = false;
        // When the timeout fires it aborts the request, which surfaces as a WebException and reads
        // as Starting.
        using (var timeout = new CancellationTokenSource(ProbeTimeoutMs))
        using (timeout.Token.Register(request.Abort))
        {
            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var serializer = new JavaScriptSerializer();
                    var json = await reader.ReadToEndAsync();
                    var values = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    // Ready needs all of: status 200, "status" equal to "ready", and a
                    // "requiredClientBuild" key.
                    if (response.StatusCode == HttpStatusCode.OK && values != null
                        && values.TryGetValue("status", out var status) && Equals(status, "ready")
                        && values.ContainsKey("requiredClientBuild"))
                    {
                        return ServiceState.Ready;
                    }
                    return ServiceState.Starting;
                }
            }
            catch (WebException ex)
            {
                // The error response is disposed so its connection is released.
                ex.Response?.Dispose();
                return ServiceState.Starting;
            }
        }
    }

    private static async Task<ServiceState> WaitForService()
    {
        var state = await Probe();
        var stopwatch = Stopwatch.StartNew();
        // One probe runs first, then one every 400 ms until 25 s pass; a slow last probe can run
        // 5.5 s more, about 31 s worst case.
        while (state != ServiceState.Ready && stopwatch.Elapsed < TimeSpan.FromSeconds(25))
        {
            await Task.Delay(400);
            state = await Probe();
        }
        return state;
    }

    private static Task<CoreWebView2Environment> BrowserEnvironment()
    {
        // All panes share one browser environment and profile root; it is rebuilt only after a
        // faulted or canceled creation.
        if (environmentTask == null || environmentTask.IsFaulted || environmentTask.IsCanceled)
        {
            var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "YinheWorld", ProfileFolder);
            environmentTask = CoreWebView2Environment.CreateAsync(null, profileRoot,
                new CoreWebView2EnvironmentOptions("--mute-audio"));
        }
        return environmentTask;
    }

    private async Task EnterGame()
    {
        // Stops overlapping connects from repeated retry clicks, and any connect after Release.
        if (connecting || IsDisposed || IsClosing) return;
        connecting = true;
        retry.Visible = false;
        message.Text = "正在连接银河世界…";
        splash.Show();
        // The splash was added after the browser, so it sits behind it until brought to the front.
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
            // The pane can be disposed during any await, so it is checked again after each one.
            if (IsDisposed) return;

            if (game.CoreWebView2 == null)
            {
                var environment = await BrowserEnvironment();
                if (IsDisposed) return;
                // Slot 0 uses the default profile; other slots get their own, e.g. slot 1 uses
                // "GameSlot2", so their storage stays apart.
                if (slot == 0)
                {
                    await game.EnsureCoreWebView2Async(environment);
                }
                else
                {
                    var options = environment.CreateCoreWebView2ControllerOptions();
                    options.ProfileName = "GameSlot" + (slot + 1);
                    await game.EnsureCoreWebView2Async(environment, options);
                }
                if (IsDisposed) return;

                game.CoreWebView2.IsMuted = true;
                game.CoreWebView2.Settings.AreDevToolsEnabled = false;
                game.CoreWebView2.Settings.IsStatusBarEnabled = false;
                game.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                // Subscribed only inside this block, so the handler is attached once per pane.
                game.NavigationCompleted += NavigationFinished;
            }

            var core = game.CoreWebView2;
            // Cached assets are cleared before every navigation, retries included.
            await core.Profile.ClearBrowsingDataAsync(AssetCache);
            // The Network domain is enabled first so the cache-disable call that follows takes
            // effect for this browser.
            await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            await core.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");
            if (IsDisposed || IsClosing) return;
            game.CoreWebView2.Navigate(EntryPage);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) ShowFailure((ex is WebView2RuntimeNotFoundException) ? "请安装 Microsoft Edge WebView2 运行时，再重新连接。" : ex.Message);
        }
        finally
        {
            connecting = false;
        }
    }

    public Task Release()
    {
        // Later calls get the same task, so the clear runs once and IsClosing stays true from the
        // first call.
        if (cleanupTask == null) cleanupTask = ClearAssetCache();
        return cleanupTask;
    }

    private async Task ClearAssetCache()
    {
        try
        {
            if (game.CoreWebView2 != null)
            {
                // A short bounded wait keeps a stalled cache clear from blocking the close.
                game.CoreWebView2.Stop();
                await Task.WhenAny(game.CoreWebView2.Profile.ClearBrowsingDataAsync(AssetCache), Task.Delay(3000));
            }
        }
        catch (Exception)
        {
        }
    }

    private void NavigationFinished(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // A canceled navigation, such as from Stop on close or a new Navigate, shows no error.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                ShowFailure("游戏页面加载失败，请重新连接。");
            return;
        }

        splash.Hide();
        if (Visible) game.Focus();
    }

    private void ShowFailure(string reason)
    {
        message.Text = reason;
        retry.Show();
        splash.Show();
        splash.BringToFront();
    }
}
