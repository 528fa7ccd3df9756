using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The tests share one UI thread and one game service, whose origin GamePane reads once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the windows of the tests on one UI thread, as the program runs its window, and reads the
/// window's parts through its controls.
/// </summary>
internal static class Harness
{
    // Started first, so YINHE_WORLD_ORIGIN points at it before any GamePane exists.
    public static readonly GameService Service = new GameService();
    private static readonly Control ui = StartUi();

    private static Control StartUi()
    {
        Control control = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control;
    }

    public static T Ui<T>(Func<T> func)
    {
        return (T)ui.Invoke(func);
    }

    public static void Ui(Action action)
    {
        ui.Invoke(action);
    }

    public static void WaitFor(Func<bool> condition, double seconds = 10)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!Ui(condition))
        {
            Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "condition not met in " + seconds + " s");
            Thread.Sleep(50);
        }
    }

    /// <summary>Shows the window and waits for the tab that it opens by itself.</summary>
    public static GameWindow Open(GameWindow window = null)
    {
        window = window ?? Ui(() => new GameWindow());
        Ui(() => window.Show());
        WaitFor(() => Panes(window).Length == 1);
        return window;
    }

    public static void Close(GameWindow window)
    {
        Ui(() => window.Close());
        WaitFor(() => window.IsDisposed);
    }

    public static CaptionStrip Caption(GameWindow window)
    {
        return window.Controls.OfType<CaptionStrip>().Single();
    }

    public static ToolStripButton Button(GameWindow window, string text)
    {
        return Caption(window).Items.OfType<ToolStripButton>().Single(item => item.Text == text);
    }

    public static void Click(GameWindow window, string text)
    {
        Ui(() => Button(window, text).PerformClick());
    }

    public static GamePane[] Panes(GameWindow window)
    {
        return window.Controls.OfType<Panel>().Single().Controls.OfType<GamePane>().ToArray();
    }

    /// <summary>Opens one more tab with "＋ 多开" and returns it.</summary>
    public static GamePane OpenTab(GameWindow window)
    {
        var before = Ui(() => Panes(window));
        Click(window, "＋ 多开");
        return Ui(() => Panes(window).Except(before).Single());
    }

    public static TableLayoutPanel Splash(GamePane pane)
    {
        return pane.Controls.OfType<TableLayoutPanel>().Single();
    }

    public static string SplashText(GamePane pane)
    {
        return Splash(pane).Controls.OfType<Label>().Single().Text;
    }

    public static Button Retry(GamePane pane)
    {
        return Splash(pane).Controls.OfType<Button>().Single();
    }

    public static WebView2 Browser(GamePane pane)
    {
        return pane.Controls.OfType<WebView2>().Single();
    }

    /// <summary>True once the tab shows the entry page that the service answered.</summary>
    public static bool Loaded(GamePane pane)
    {
        var browser = Browser(pane).CoreWebView2;
        return !Splash(pane).Visible && browser != null && browser.Source == Service.Origin + "prototypes/main_city_builder.html";
    }
}

/// <summary>
/// The test's own game service on 127.0.0.1: answers ready, or the queued not-ready answers first,
/// and the entry page with EntryStatus, or never while EntryHangs.
/// </summary>
internal sealed class GameService
{
    public const string ReadyAnswer = "{\"status\":\"ready\",\"requiredClientBuild\":\"1\"}";
    private readonly HttpListener listener = new HttpListener();
    public readonly ConcurrentQueue<Tuple<int, string>> NotReadyAnswers = new ConcurrentQueue<Tuple<int, string>>();
    public volatile bool Ready = true;
    public volatile bool EntryHangs;
    public volatile int EntryStatus = 200;
    public int Probes;

    public GameService()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Origin = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        listener.Prefixes.Add(Origin);
        listener.Start();
        Environment.SetEnvironmentVariable("YINHE_WORLD_ORIGIN", Origin);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Origin { get; }

    /// <summary>Back to a ready service with a working entry page.</summary>
    public void Reset()
    {
        Ready = true;
        EntryHangs = false;
        EntryStatus = 200;
        while (NotReadyAnswers.TryDequeue(out _)) { }
    }

    private void Serve()
    {
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
        }
    }

    private void Answer(HttpListenerContext context)
    {
        if (context.Request.Url.AbsolutePath == "/ready")
        {
            Interlocked.Increment(ref Probes);
            Tuple<int, string> answer;
            if (NotReadyAnswers.TryDequeue(out answer)) Write(context, answer.Item1, answer.Item2);
            else if (Ready) Write(context, 200, ReadyAnswer);
            else Write(context, 503, "{\"status\":\"starting\"}");
        }
        else if (!EntryHangs) Write(context, EntryStatus, "<html><body>银河世界</body></html>");
    }

    private static void Write(HttpListenerContext context, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
