using System.Drawing;
using System.Windows.Forms;

/// <summary>无边框窗口的标题栏绘制器：分隔线、悬停、选中状态、关闭窗口按钮</summary>
internal sealed class CaptionRenderer : ToolStripProfessionalRenderer
{
    // 强调色：青绿色
    internal static readonly Color Accent = Color.FromArgb(107, 222, 203);

    /// <summary>重写工具条栏边框的绘制</summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // 用画笔
        using (Pen pen = new Pen(Color.FromArgb(48, 72, 82)))
        {
            // 画底部分隔线
            e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
        }
    }

    /// <summary>重写按钮背景的绘制</summary>
    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // 取按钮对象
        ToolStripButton button = (ToolStripButton)e.Item;

        // 按钮是否按下
        bool active = button.Checked;

        // 如果按钮激活或按下
        if (button.Selected || active)
        {
            // 从按钮取颜色（关闭窗口按钮为红色，其余为普通按钮的灰色）
            Color fill = button.Name == "closeWindow" ? Color.FromArgb(170, 50, 57) : button.Selected ? Color.FromArgb(45, 69, 80) : Color.FromArgb(28, 56, 66);

            // 用笔刷
            using (SolidBrush brush = new SolidBrush(fill))
            {
                // 绘制矩形
                e.Graphics.FillRectangle(brush, 0, 0, button.Width, button.Height);
            }
        }

        // 如果按钮按下
        if (active)
        {
            // 绘制青绿色高亮线
            using (SolidBrush brush = new SolidBrush(Accent))
            {
                // 下方的线
                e.Graphics.FillRectangle(brush, 0, button.Height - 2, button.Width, 2);
            }
        }
    }
}
