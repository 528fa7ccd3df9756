/*
 * Checks how a tab connects to the test's game service: a shared wait probes until the service is
 * ready, and a probe that never reaches ready, an HTTP error or a hanging entry page each end on
 * the splash with a retry button. The constructor resets the service before each test, since xUnit
 * builds a new instance for every test.
 */
using System;
using System.Linq;
using Xunit;
using static Harness;

/// <summary>A tab waits for the game service, loads the entry page, or fails and retries.</summary>
public class ConnectTests
{
    public ConnectTests()
    {
        Service.Reset();
    }

    [Fact]
    public void ReadyService_LoadsEntryPageHidesSplashAndFocusesBrowser()
    {
        var window = Open();
        var pane = Panes(window).Single();
        WaitFor(() => Loaded(pane));
        Ui(() => Assert.True(Browser(pane).Focused));
        Close(window);
    }

    [Fact]
    public void ServiceNotYetReady_OneSharedWaitProbesUntilReady()
    {
        // Each answer misses one part of ready: a JSON body, the status code, the status, the client build key.
        Service.NotReadyAnswers.Enqueue(Tuple.Create(200, "starting"));
        // Queued answers are served before the default ready answer, one per probe.
        Service.NotReadyAnswers.Enqueue(Tuple.Create(503, GameService.ReadyAnswer));
        Service.NotReadyAnswers.Enqueue(Tuple.Create(200, "{\"status\":\"starting\",\"requiredClientBuild\":\"1\"}"));
        Service.NotReadyAnswers.Enqueue(Tuple.Create(200, "{\"status\":\"ready\"}"));
        var probes = Service.Probes;
        var window = Open();
        var first = Panes(window).Single();
        var second = OpenTab(window);
        Ui(() => Assert.Equal("正在连接银河世界…", SplashText(second)));
        WaitFor(() => Loaded(first) && Loaded(second));
        // Five probes are four queued not-ready answers plus the ready one; the second tab, opened
        // during the wait, adds none of its own.
        Assert.Equal(5, Service.Probes - probes);
        Close(window);
    }

    [Fact]
    public void ServiceNeverReady_ShowsNotReadyThenRetryLoads()
    {
        Service.Ready = false;
        var window = Open();
        var pane = Panes(window).Single();
        // 35 s covers the service wait, which can last about 31 s in the worst case.
        WaitFor(() => Retry(pane).Visible, 35);
        Ui(() => Assert.Equal("试玩服暂未就绪，请稍后重试。", SplashText(pane)));
        Service.Ready = true;
        // The service is made ready before the click, so the retry's new wait ends on its first
        // probe.
        Ui(() => Retry(pane).PerformClick());
        Ui(() => Assert.False(Retry(pane).Visible));
        WaitFor(() => Loaded(pane));
        Close(window);
    }

    [Fact]
    public void EntryPageHttpError_ShowsLoadFailure()
    {
        Service.EntryStatus = 404;
        var window = Open();
        var pane = Panes(window).Single();
        WaitFor(() => Retry(pane).Visible);
        Ui(() =>
        {
            Assert.Equal("暂时无法加载游戏页面，请检查网络后重新连接。", SplashText(pane));
            Assert.True(Splash(pane).Visible);
        });
        Close(window);
    }

    [Fact]
    public void EntryPageNeverAnswers_ShowsTimeoutAfter45Seconds()
    {
        // The service then writes no answer to the entry page, so only the pane's own timeout can
        // end the load; 40 to 60 s brackets the expected 45 s.
        Service.EntryHangs = true;
        var window = Open();
        var pane = Panes(window).Single();
        var started = DateTime.UtcNow;
        WaitFor(() => Retry(pane).Visible, 60);
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 40, 60);
        Ui(() => Assert.Equal("连接游戏超时，请重新连接。", SplashText(pane)));
        Close(window);
    }
}
