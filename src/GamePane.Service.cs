/*
 * Checks whether the game service at Origin answers its ready endpoint and polls until it does or
 * a time limit passes. Probe makes one request with its own timeout and reports Ready or Starting,
 * and WaitForService repeats it. ClearAssetCache stops the page and clears its disk cache and
 * cache storage, waiting at most three seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

internal sealed partial class GamePane
{
    /// <summary>
    /// If a probe is still pending after 5.5 s, the token registered below aborts it.
    /// </summary>
    private const int ProbeTimeoutMs = 5500;
    private const CoreWebView2BrowsingDataKinds AssetCache =
        CoreWebView2BrowsingDataKinds.DiskCache |
        CoreWebView2BrowsingDataKinds.CacheStorage;

    private static Task<ServiceState> serviceConnection;

    private Task cleanupTask;

    public bool IsClosing { get { return closing; } }

    // The window has no shortcuts, so this pane's key handler takes no key from the page.
    public GamePane(int slot) : this(slot, key => false)
    {
    }

    private enum ServiceState { Offline, Starting, Ready }

    public void Start()
    {
        RefreshPage();
    }

    public void FocusGame()
    {
        FocusPage();
    }

    private static async Task<ServiceState> Probe()
    {
        var request = (HttpWebRequest)WebRequest.Create(Origin + "ready");
        request.AllowAutoRedirect = false;
        // When the token fires, Abort makes the pending GetResponseAsync throw a WebException,
        // which is caught below and read as Starting.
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
                    // Ready needs a 200 status, a JSON object whose status is the string ready,
                    // and a requiredClientBuild key with any value; a 200 whose status is starting
                    // returns Starting.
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
                // Non-success replies also land here, and their response is disposed to release
                // the connection.
                ex.Response?.Dispose();
                return ServiceState.Starting;
            }
            catch (ArgumentException)
            {
                // A body that is not JSON, as a service still starting may send, reads as Starting.
                return ServiceState.Starting;
            }
        }
    }

    private static async Task<ServiceState> WaitForService()
    {
        var state = await Probe();
        var stopwatch = Stopwatch.StartNew();
        // The first probe runs before the stopwatch starts, and a probe begun near 25 s can still
        // take 5.5 s, so the total wait can pass 25 s.
        while (state != ServiceState.Ready && stopwatch.Elapsed < TimeSpan.FromSeconds(25))
        {
            await Task.Delay(400);
            state = await Probe();
        }
        return state;
    }

    private async Task ClearAssetCache()
    {
        try
        {
            if (game.CoreWebView2 != null)
            {
                // A short bounded wait keeps a stalled cache clear from blocking the close.
                game.CoreWebView2.Stop();
                // WhenAny does not cancel the clear, so if the delay wins, the clear keeps
                // running.
                await Task.WhenAny(game.CoreWebView2.Profile.ClearBrowsingDataAsync(AssetCache), Task.Delay(3000));
            }
        }
        catch (Exception)
        {
        }
    }
}
