/*
 * Starts the desktop client as a single-instance Windows Forms application whose main form is a
 * GameWindow. A later launch opens no new window; instead it restores the existing one and brings
 * it to the front.
 */
using System;
using Microsoft.VisualBasic.ApplicationServices;
using System.Windows.Forms;

/// <summary>客户端应用程序外壳，Windows Forms 的单例应用程序基类</summary>
internal sealed class ClientApplication : WindowsFormsApplicationBase
{
    /// <summary>【STAThread】桌面客户端宿主入口点</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // 开启视觉样式
        Application.EnableVisualStyles();
        // 设置兼容文字渲染
        Application.SetCompatibleTextRenderingDefault(false);

        // 创建应用程序实例
        new ClientApplication().Run(args);
    }

    // 构造函数
    private ClientApplication()
    {
        // 启用单例
        IsSingleInstance = true;
    }

    /// <summary>程序启动时调用</summary>
    protected override void OnCreateMainForm()
    {
        // The base class calls this during Run to get the form that drives the message loop.
        MainForm = new GameWindow();
    }

    /// <summary>处理其他程序的启动请求</summary>
    protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e)
    {
        // 请求应用程序到顶层
        e.BringToForeground = true;

        // 如果主窗口当前最小化
        if (MainForm.WindowState == FormWindowState.Minimized)
        {
            // 恢复
            MainForm.WindowState = FormWindowState.Normal;
        }
        // Restoring first lets the base's bring-to-foreground step act on a normal, visible
        // window.
        base.OnStartupNextInstance(e);
    }
}
