/*
 * Hosts up to three GamePane pages in one borderless window, with a CaptionStrip of tab,
 * close-page, open-page and window buttons. slots and tabs are parallel arrays: OpenTab fills the
 * first empty slot, SelectSlot shows that pane and hides the rest, and each change ends in
 * UpdateButtons, which derives the buttons from the slots. Closing a page awaits its Release while
 * closingTab blocks opening and switching. Closing the window cancels the first FormClosing,
 * releases every pane, then sets canClose and closes again, except on Windows shutdown. WndProc
 * fits the maximized frame to the working area and makes blank caption areas drag the window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>单窗口无边框壳体：银河世界图标、标题栏、多页游戏标签页</summary>
internal sealed class GameWindow : Form
{
    // 游戏页槽位（最多三页）
    private readonly GamePane[] slots;
    /// <summary>
    /// Tab button i selects slots[i]; its Visible and Checked state are recomputed from that slot
    /// in UpdateButtons.
    /// </summary>
    private readonly ToolStripButton[] tabs;

    // 标题栏
    private readonly CaptionStrip caption;
    // 游戏页的宿主区域
    private readonly Panel viewport;
    // 多开按钮、当前游戏页的关闭按钮、最大化按钮
    private readonly ToolStripButton multiOpen;
    /// <summary>
    /// Shared by all pages: it always acts on slots[active], and UpdateButtons moves it in the
    /// caption's item list so it sits right after the active tab.
    /// </summary>
    private readonly ToolStripButton closeCurrent;
    /// <summary>
    /// Its glyph and tooltip are swapped between maximize and restore by the Resize handler, not by
    /// its click handler.
    /// </summary>
    private readonly ToolStripButton maximize;

    // 当前活动页槽位
    private int active;

    // 正在关闭某一页时不处理标签页切换
    private bool closingTab;

    // 正在关闭整个程序
    private bool closing;

    // 允许关闭（所有页释放完毕后才允许真正关闭）
    private bool canClose;

    /// <summary>参数值</summary>
    protected override CreateParams CreateParams
    {
        // Clearing only the WS_CAPTION bits drops the system title bar and keeps every other style
        // bit from the base, so CaptionStrip and WndProc must supply window dragging themselves.
        get
        {
            // 取窗口参数
            CreateParams cp = base.CreateParams;

            // 去掉系统标题栏样式（WS_CAPTION）
            cp.Style = cp.Style & ~0xc00000;

            return cp;
        }
    }

    // 构造函数
    public GameWindow()
    {
        // 初始化成员
        this.slots = new GamePane[3];
        // Sized from slots so that tab index and slot index stay paired one to one.
        this.tabs = new ToolStripButton[this.slots.Length];
        // Created before any button, since AddButton adds every item to this strip.
        this.caption = new CaptionStrip();
        // Fill docking gives the pages whatever area the top-docked caption leaves.
        this.viewport = new Panel { Dock = DockStyle.Fill };

        // 标题
        this.Text = "银河世界";

        // 设置程序图标
        this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // 设置窗口颜色
        this.BackColor = GamePane.WindowBackground;
        this.ForeColor = GamePane.WindowForeground;

        // 设置窗口大小限制
        this.MinimumSize = new Size(800, 560);

        // 设置客户端窗口大小
        this.ClientSize = new Size(1280, 780);

        // 设置窗口启动位置
        this.StartPosition = FormStartPosition.CenterScreen;

        // 标题栏
        this.caption.Dock = DockStyle.Top;
        // With AutoSize off, the explicit Height below is kept instead of being recomputed from
        // the items.
        this.caption.AutoSize = false;
        // The caption is at least the system caption height. For example, with a 23-pixel caption
        // height and a 17-pixel font, it becomes Max(23, 29) = 29.
        this.caption.Height = Math.Max(SystemInformation.CaptionHeight, this.Font.Height + 12);
        this.caption.GripStyle = ToolStripGripStyle.Hidden;
        // No overflow dropdown is used, so items are laid out only on the strip itself.
        this.caption.CanOverflow = false;
        this.caption.Padding = new Padding(6, 0, 0, 0);
        // The strip takes the window colors so the caption blends with the form.
        this.caption.BackColor = this.BackColor;
        this.caption.ForeColor = this.ForeColor;

        // 自绘渲染器
        this.caption.Renderer = new CaptionRenderer();

        // 无障碍名称
        this.caption.AccessibleName = "游戏标题栏";

        // 银河世界图标（标题标签；空白区域可拖动，详见 CaptionStrip）
        this.caption.Items.Add(new ToolStripLabel("银河世界", this.Icon.ToBitmap()) { Margin = new Padding(3, 0, 14, 0) });

        // 添加游戏标签页按钮 游戏 1～3
        for (int i = 0; i < this.slots.Length; i++)
        {
            // 取局部变量值
            int slot = i;

            // 添加游戏按钮
            this.tabs[i] = this.AddButton("游戏 " + (i + 1), "切换到游戏 " + (i + 1), delegate { this.SelectSlot(slot); });
        }

        // 添加游戏页关闭按钮（总是关闭当前激活的游戏页）
        this.closeCurrent = this.AddButton("×", "关闭当前游戏页", async (sender, e) => await this.CloseSelectedTab());

        // 添加多开按钮
        this.multiOpen = this.AddButton("＋ 多开", "新开游戏页（最多三页）", (sender, e) => this.OpenTab());
        // Uses the renderer's accent color so the open-page button stands out from the tabs.
        this.multiOpen.ForeColor = CaptionRenderer.Accent;

        // 添加关闭按钮
        ToolStripButton closeWindow = this.AddWindowButton("\uE8BB" /* 关闭 */, "关闭窗口", (sender, e) => this.Close());
        // CaptionRenderer checks this exact name to paint the hover and checked background red
        // instead of gray.
        closeWindow.Name = "closeWindow";

        // 添加最大化按钮
        this.maximize = this.AddWindowButton("\uE922" /* 最大化 */, "最大化", delegate { this.WindowState = this.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; });

        // 添加最小化按钮
        this.AddWindowButton("\uE921" /* 最小化 */, "最小化", delegate { this.WindowState = FormWindowState.Minimized; });

        // 将组件添加到窗口（标签页宿主区域，然后是标题栏）
        this.Controls.Add(this.viewport);
        // Order matters here. Docking is laid out from the last-added control backwards, so adding
        // the caption last makes it take the top edge first, and the viewport then fills only the
        // area below it.
        this.Controls.Add(this.caption);

        // 绑定窗口大小变化事件
        this.Resize += delegate
        {
            // 判断是否是最大化状态
            bool maximized = this.WindowState == FormWindowState.Maximized;

            // 更新最大化按钮状态
            this.maximize.Text = maximized ? "\uE923" /* 还原 */ : "\uE922" /* 最大化 */;
            // The tooltip and the accessible name change together, so screen readers announce the
            // same action the glyph shows.
            this.maximize.ToolTipText = this.maximize.AccessibleName = maximized ? "还原" : "最大化";
        };

        // 显示时最大化窗口；游戏页随后自动开启
        this.WindowState = FormWindowState.Maximized;
        // The first page opens only after the window is shown, when the form exists and is
        // visible, rather than during construction.
        this.Shown += delegate { this.OpenTab(); };

        // 绑定窗口关闭事件（关闭所有游戏页后再退出）
        this.FormClosing += this.CloseAllTabs;
    }

    // 添加按钮
    private ToolStripButton AddButton(string text, string hint, EventHandler click)
    {
        // 创建工具项目
        ToolStripButton item = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, ToolTipText = hint, AccessibleName = hint, Margin = Padding.Empty, Padding = new Padding(7, 0, 7, 0), ForeColor = this.ForeColor };

        // 绑定项目事件
        item.Click += click;

        // 将项目添加到标题栏
        this.caption.Items.Add(item);

        // Returned so that callers can keep the button, rename it or change its alignment.
        return item;
    }

    // 添加窗口按钮
    private ToolStripButton AddWindowButton(string glyph, string hint, EventHandler click)
    {
        // 创建工具项目
        ToolStripButton item = this.AddButton(glyph, hint, click);

        // 设置按钮布局
        item.Alignment = ToolStripItemAlignment.Right;

        // 设置按钮字体
        item.Font = new Font("Segoe MDL2 Assets", 9F);
        // Window buttons get wider padding than the 7-pixel padding set in AddButton.
        item.Padding = new Padding(12, 0, 12, 0);

        return item;
    }

    // 重写消息处理过程
    protected override void WndProc(ref Message m)
    {
        // 执行默认消息处理
        base.WndProc(ref m);

        // 如果是窗口大小查询消息
        if (m.Msg == 0x24 /* WM_GETMINMAXINFO */)
        {
            // 从窗口句柄获取当前显示器
            Screen screen = Screen.FromHandle(m.HWnd);

            // 取工作区
            Rectangle workingArea = screen.WorkingArea;

            // 取页面大小
            Size size = this.SizeFromClientSize(new Size(100, 100));

            // 获取页面大小与位置
            MinMaxInfo minMaxInfo = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));

            // 设置位置
            minMaxInfo.MaxPosition = new Point(workingArea.Left - screen.Bounds.Left - (size.Width - 100) / 2, workingArea.Top - screen.Bounds.Top - (size.Height - 100) / 2);

            // 设置大小
            minMaxInfo.MaxSize = new Point(workingArea.Width + size.Width - 100, workingArea.Height + size.Height - 100);

            // 写回页面位置与大小
            Marshal.StructureToPtr(minMaxInfo, m.LParam, false);
        }

        // 如果是鼠标命中检测消息
        if (m.Msg == 0x0084 /* WM_NCHITTEST */ && m.Result == (IntPtr)1 /* HTCLIENT */ && this.caption != null)
        {
            // 获取鼠标命中测试处
            Point p = this.caption.PointToClient(new Point(unchecked((int)m.LParam.ToInt64())));

            // 获取鼠标在工具条处项目
            ToolStripItem item = this.caption.GetItemAt(p);

            // 如果鼠标在标题栏范围内
            if (this.caption.ClientRectangle.Contains(p))
            {
                // 如果是空白或标签
                if (item == null || item is ToolStripLabel)
                    // 作为标题栏处理
                    m.Result = (IntPtr)2 /* HTCAPTION */;
            }
        }
    }

    /// <summary>打开一个游戏页（最多三页）</summary>
    private void OpenTab()
    {
        // 查找空白页槽位，正在关闭时不打开新页
        int slot = Array.IndexOf(this.slots, null);

        // 如果正在关闭或无空白槽位
        if (this.closing || this.closingTab || slot < 0)
            return;

        // 创建游戏页
        GamePane pane = new GamePane(slot);

        // 保存游戏页
        this.slots[slot] = pane;

        // 将游戏页添加到宿主
        this.viewport.Controls.Add(pane);

        // 选择游戏页槽位
        this.SelectSlot(slot);

        // 开启游戏
        pane.RefreshPage();
    }

    /// <summary>切换活动游戏页：隐藏其余游戏页</summary>
    /// <param name="slot">游戏页槽位，0 1 2</param>
    private void SelectSlot(int slot)
    {
        // 如果正在关闭或游戏页不存在
        if (this.closing || this.closingTab || this.slots[slot] == null)
            return;

        // 保存活动槽位
        this.active = slot;

        // 取当前游戏页
        GamePane pane = this.slots[this.active];

        // 显示当前页
        pane.Show();

        // 当前页置顶
        pane.BringToFront();

        // 遍历游戏页
        foreach (GamePane item in this.slots)
        {
            // 如果游戏页存在，且不是当前页
            if (item != null && item != pane)
                // 隐藏
                item.Hide();
        }

        // 激活游戏页
        pane.FocusPage();

        // 更新按钮
        this.UpdateButtons();
    }

    /// <summary>关闭当前游戏页</summary>
    private async Task CloseSelectedTab()
    {
        // 如果正在关闭或游戏页不足两个
        if (this.closing || this.closingTab || this.slots.Count(item => item != null) <= 1)
            return;

        // 取游戏页
        GamePane pane = this.slots[this.active];

        // 标记正在关闭游戏页
        this.closingTab = true;

        // 更新按钮
        this.UpdateButtons();

        // 释放游戏页并等待完成
        await pane.Release();

        // 如果正在关闭或已释放
        if (this.closing || this.IsDisposed)
            return;

        // 清空游戏页槽位
        this.slots[this.active] = null;

        // 释放游戏页
        pane.Dispose();

        // 取消关闭游戏页
        this.closingTab = false;

        // 查找关闭页之前最近的一个游戏页，没有则取任意一个
        int next = Array.FindLastIndex(this.slots, this.active, item => item != null);

        // 选择游戏页槽位
        this.SelectSlot(next < 0 ? Array.FindIndex(this.slots, item => item != null) : next);
    }

    /// <summary>更新标题栏的按钮状态（标签页卡片、激活页的关闭按钮、多开按钮）</summary>
    private void UpdateButtons()
    {
        // 计算游戏页数量
        int count = this.slots.Count(item => item != null);

        // 遍历游戏页按钮
        for (int i = 0; i < this.tabs.Length; i++)
        {
            // 如果有多页且游戏页存在，此按钮可见
            this.tabs[i].Visible = count > 1 && this.slots[i] != null;
            // Checked marks the active tab, which CaptionRenderer paints with a filled background
            // and an accent underline. It is set even when the tab is hidden because only one page
            // exists.
            this.tabs[i].Checked = i == this.active;

            // 正在关闭游戏页时禁用
            this.tabs[i].Enabled = !this.closingTab;
        }

        // 如果未开满三页才显示多开按钮
        this.multiOpen.Visible = count < this.slots.Length;

        // 正在关闭游戏页时禁用
        this.multiOpen.Enabled = !this.closingTab;

        // 关闭按钮紧贴在激活页标签页卡片的右侧
        if (count > 1 && this.caption.Items.IndexOf(this.closeCurrent) != this.caption.Items.IndexOf(this.tabs[this.active]) + 1)
        {
            // The button is removed first, and the active tab's index is then recomputed, because
            // removal shifts later items. For example, with the close button at index 2 and the
            // active tab at 4, removal moves the tab to 3, and the button is reinserted at 4.
            this.caption.Items.Remove(this.closeCurrent);
            // Inserting right after the active tab also covers the first call, when the button
            // still sits after the third tab.
            this.caption.Items.Insert(this.caption.Items.IndexOf(this.tabs[this.active]) + 1, this.closeCurrent);
        }

        // 如果有多页才显示当前页关闭按钮
        this.closeCurrent.Visible = count > 1;

        // 正在关闭游戏页时禁用
        this.closeCurrent.Enabled = !this.closingTab;
    }

    /// <summary>关闭整个程序</summary>
    private async void CloseAllTabs(object sender, FormClosingEventArgs e)
    {
        // 如果可关闭或是系统关机
        if (this.canClose || e.CloseReason == CloseReason.WindowsShutDown)
            return;

        // 取消此次关闭操作
        e.Cancel = true;

        // 如果正在关闭
        if (this.closing)
            return;

        // 标记正在关闭
        this.closing = true;

        // 先隐藏窗口，给人反馈
        this.Hide();

        // 让出一个消息循环，让隐藏操作有机会先处理
        await Task.Yield();

        // 释放所有游戏页，完成后才允许真正关闭
        await Task.WhenAll(this.slots.Where(pane => pane != null).Select(pane => pane.Release()));

        // 允许关闭
        this.canClose = true;

        // 关闭窗口
        this.Close();
    }

    /// <summary>窗口页面及位置信息</summary>
    private struct MinMaxInfo
    {
        // 保留值
        public Point Reserved;

        // 最大化时的窗口大小
        public Point MaxSize;

        // 最大化时的窗口位置
        public Point MaxPosition;

        // 最小跟踪尺寸
        public Point MinTrackSize;

        // 最大跟踪尺寸
        public Point MaxTrackSize;
    }
}
