/*
 * Makes a borderless window draggable by its custom caption. Hit tests over empty space or over
 * labels return HTTRANSPARENT, so the message passes to the parent form, while buttons keep their
 * normal hit testing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>无边框窗口的自绘标题栏：空白区域可直接拖动，按钮保持交互</summary>
internal sealed class CaptionStrip : ToolStrip
{
    /// <summary>重写消息处理过程</summary>
    protected override void WndProc(ref Message m)
    {
        // 如果是鼠标命中区域消息
        if (m.Msg == 0x0084 /* WM_NCHITTEST */)
        {
            // 获取鼠标位置处的子项目
            Point p = PointToClient(new Point(unchecked((int)m.LParam.ToInt64())));
            // GetItemAt returns null over blank strip area.
            ToolStripItem item = GetItemAt(p);

            // 如果该处为空白或标签
            if (item == null || item is ToolStripLabel)
                // 返回透明，标题栏空白区域可直接拖动（见 GameWindow.WndProc）
                m.Result = (IntPtr)(-1 /* HTTRANSPARENT */);
            else
                // 否则按默认方式处理
                base.WndProc(ref m);

            return;
        }

        base.WndProc(ref m);
    }
}
