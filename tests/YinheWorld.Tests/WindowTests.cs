/*
 * Checks the window's frame, its caption items, and how tab buttons, multi-open, closing tabs and
 * the window buttons change tabs, checked states and window state. Each test starts from a reset,
 * ready service, and most wait for every tab to load before closing the window.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Harness;

/// <summary>The window, its tabs and its caption buttons.</summary>
public class WindowTests
{
    public WindowTests()
    {
        Service.Reset();
    }

    [Fact]
    public void Start_OpensBorderlessMaximizedWindowWithCaptionAndFirstTab()
    {
        var window = Ui(() => new GameWindow());
        // CreateParams is non-public, so it is read by reflection; 0xc00000 is WS_CAPTION, and a
        // zero result means the system draws no title bar.
        var style = Ui(() => ((CreateParams)typeof(Form).GetProperty("CreateParams", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window)).Style);
        Assert.Equal(0, style & 0xc00000);
        Assert.Equal("银河世界", window.Text);
        Assert.Equal(FormWindowState.Maximized, Ui(() => window.WindowState));
        Open(window);
        Ui(() =>
        {
            var items = Caption(window).Items.Cast<ToolStripItem>().Where(item => item.Available).ToArray();
            Assert.Equal(new[] { "银河世界", "＋ 多开", "\uE8BB", "\uE922", "\uE921" }, items.Select(item => item.Text));
            Assert.IsType<ToolStripLabel>(items[0]);
            Assert.NotNull(items[0].Image);
        });
        WaitFor(() => Loaded(Panes(window).Single()));
        Close(window);
    }

    [Fact]
    public void MultiOpen_ShowsTabButtonsAndHidesAtThree()
    {
        var window = Open();
        OpenTab(window);
        Ui(() =>
        {
            Assert.True(Button(window, "游戏 1").Available && Button(window, "游戏 2").Available);
            // The button for tab 3 exists before a third tab does, but is not available.
            Assert.False(Button(window, "游戏 3").Available);
            Assert.True(Button(window, "游戏 2").Checked && !Button(window, "游戏 1").Checked);
            Assert.True(Button(window, "＋ 多开").Available);
        });
        OpenTab(window);
        Ui(() =>
        {
            Assert.Equal(3, Panes(window).Length);
            Assert.True(Button(window, "游戏 3").Available && Button(window, "游戏 3").Checked);
            // At three tabs multi-open is hidden, and the click after this adds no fourth pane.
            Assert.False(Button(window, "＋ 多开").Available);
        });
        Click(window, "＋ 多开");
        Assert.Equal(3, Ui(() => Panes(window).Length));
        WaitFor(() => Panes(window).All(Loaded));
        Close(window);
    }

    [Fact]
    public void TabButton_ShowsItsTabHidesOthersAndFocusesIt()
    {
        var window = Open();
        var first = Panes(window).Single();
        var second = OpenTab(window);
        WaitFor(() => Loaded(first) && Loaded(second));
        Click(window, "游戏 1");
        Ui(() =>
        {
            Assert.True(first.Visible);
            Assert.False(second.Visible);
            Assert.True(Button(window, "游戏 1").Checked && !Button(window, "游戏 2").Checked);
            Assert.True(Browser(first).Focused);
            var items = Caption(window).Items;
            // The × close-tab button sits just after the checked tab's button.
            Assert.Equal(items.IndexOf(Button(window, "游戏 1")) + 1, items.IndexOf(Button(window, "×")));
        });
        Close(window);
    }

    [Fact]
    public void CloseTab_ReleasesActiveTabAndSelectsNearestEarlierElseAnyOpen()
    {
        var window = Open();
        var first = Panes(window).Single();
        var second = OpenTab(window);
        var third = OpenTab(window);
        WaitFor(() => Panes(window).All(Loaded));
        Click(window, "×");
        WaitFor(() => third.IsDisposed);
        Ui(() =>
        {
            Assert.True(third.IsClosing);
            // OrderBy(pane == second) sorts false before true, putting first ahead of second
            // whatever their order among the controls.
            Assert.Equal(new[] { first, second }, Panes(window).OrderBy(pane => pane == second));
            // Closing tab 3 selects the nearest earlier tab, tab 2.
            Assert.True(second.Visible && Button(window, "游戏 2").Checked && Button(window, "游戏 2").Enabled);
            var items = Caption(window).Items;
            Assert.Equal(items.IndexOf(Button(window, "游戏 2")) + 1, items.IndexOf(Button(window, "×")));
            Assert.True(Button(window, "＋ 多开").Available);
        });
        Click(window, "游戏 1");
        // Tab 1 has no earlier tab, so closing it falls back to the open tab 2.
        Click(window, "×");
        WaitFor(() => first.IsDisposed);
        Ui(() =>
        {
            Assert.True(second.Visible && Button(window, "游戏 2").Checked);
            // With one tab left, the tab button and × are hidden.
            Assert.False(Button(window, "×").Available || Button(window, "游戏 2").Available);
        });
        Click(window, "×");
        // The last tab survives a click on ×: it is neither disposed nor marked closing.
        Ui(() => Assert.False(second.IsDisposed || second.IsClosing));
        Close(window);
    }

    [Fact]
    public void WindowButtons_MinimizeToggleMaximizeAndCloseAfterReleasingTabs()
    {
        // Before the window is shown its state is its own: under Xvfb no window manager reports it.
        var window = Ui(() => new GameWindow());
        Ui(() =>
        {
            // The window starts maximized, so the toggle offers "还原" (restore) and a click gives a
            // Normal state.
            window.Size = new System.Drawing.Size(900, 600);
            var maximize = Button(window, "\uE923");
            Assert.Equal("还原", maximize.ToolTipText);
            Assert.Equal("还原", maximize.AccessibleName);
            maximize.PerformClick();
            Assert.Equal(FormWindowState.Normal, window.WindowState);
            window.Size = new System.Drawing.Size(1000, 700);
            Assert.Same(maximize, Button(window, "\uE922"));
            Assert.Equal("最大化", maximize.ToolTipText);
            Assert.Equal("最大化", maximize.AccessibleName);
            maximize.PerformClick();
            Assert.Equal(FormWindowState.Maximized, window.WindowState);
            Button(window, "\uE921").PerformClick();
            Assert.Equal(FormWindowState.Minimized, window.WindowState);
            // The window leaves the minimized state before Open shows it.
            window.WindowState = FormWindowState.Normal;
        });
        Open(window);
        var first = Panes(window).Single();
        var second = OpenTab(window);
        var closed = false;
        Ui(() =>
        {
            // Records whether both panes were already closing when FormClosed fired.
            window.FormClosed += delegate { closed = first.IsClosing && second.IsClosing; };
            Button(window, "\uE8BB").PerformClick();
            // The window hides at once but is disposed only later, after its tabs have been
            // released.
            Assert.False(window.Visible);
            Assert.False(window.IsDisposed);
        });
        WaitFor(() => window.IsDisposed);
        Assert.True(closed);
    }
}
