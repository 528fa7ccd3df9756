/*
 * Tests the borderless window's caption and frame by sending raw window messages to the non-public
 * WndProc of CaptionStrip and GameWindow through reflection, on the shared UI thread of Harness.
 * The renderer test draws CaptionRenderer straight onto a bitmap and checks the RGB of sample
 * pixels.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;
using static Harness;

/// <summary>The caption strip's hit test, the maximized bounds and the renderer.</summary>
public class CaptionTests
{
    /// <summary>
    /// WndProc takes its Message by ref, so reflection writes the changed message back into the
    /// argument array, and the Result set by the handler is read from args[0].
    /// </summary>
    private static Message Send(Control control, Type type, int msg, IntPtr lParam)
    {
        var args = new object[] { Message.Create(control.Handle, msg, IntPtr.Zero, lParam) };
        type.GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);
        return (Message)args[0];
    }

    private static IntPtr HitTest(CaptionStrip caption, Point point)
    {
        var screen = caption.PointToScreen(point);
        // 0x84 is WM_NCHITTEST, whose lParam packs screen Y in the high word and X in the low
        // word; masking X keeps a negative coordinate out of the high word. Screen point (300, 20)
        // gives (20 << 16) | 300 = 1311020.
        return Send(caption, typeof(CaptionStrip), 0x84, (IntPtr)((screen.Y << 16) | (screen.X & 0xffff))).Result;
    }

    [Fact]
    public void Caption_PassesBlankSpaceAndTitleThroughButKeepsButtons()
    {
        Service.Reset();
        var window = Open();
        Ui(() =>
        {
            var caption = Caption(window);
            var title = caption.Items.OfType<ToolStripLabel>().Single().Bounds;
            var multiOpen = Button(window, "＋ 多开").Bounds;
            // -1 is HTTRANSPARENT, the answer that passes the hit on to the window beneath the
            // strip.
            var transparent = (IntPtr)(-1);
            // 20 px right of the multi-open button at mid height is taken to be blank strip.
            Assert.Equal(transparent, HitTest(caption, new Point(multiOpen.Right + 20, caption.Height / 2)));
            Assert.Equal(transparent, HitTest(caption, new Point(title.X + title.Width / 2, title.Y + title.Height / 2)));
            Assert.NotEqual(transparent, HitTest(caption, new Point(multiOpen.X + multiOpen.Width / 2, multiOpen.Y + multiOpen.Height / 2)));
        });
        Close(window);
    }

    [Fact]
    public void Window_MaximizesToWorkingAreaWithFrameOutside()
    {
        var window = Open();
        // 40 bytes hold a MINMAXINFO, five 8-byte points; offsets 8 and 12 are the maximized size
        // and 16 and 20 the maximized position. The block is zeroed first, so a field the handler
        // leaves alone reads 0.
        var info = Marshal.AllocHGlobal(40);
        try
        {
            for (int i = 0; i < 40; i++) Marshal.WriteByte(info, i, 0);
            // 0x24 is WM_GETMINMAXINFO, with lParam pointing at the structure the handler fills.
            Ui(() => Send(window, typeof(GameWindow), 0x24, info));
            Ui(() =>
            {
                var screen = Screen.FromHandle(window.Handle);
                // The frame is the extra size SizeFromClientSize adds to a 100x100 client area.
                // With a 1920x1040 working area at the screen's origin and a 16x16 frame, the
                // expected maximized size is 1936x1056 at position (-8, -8).
                var frame = (Size)typeof(Control).GetMethod("SizeFromClientSize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { new Size(100, 100) }) - new Size(100, 100);
                Assert.Equal(screen.WorkingArea.Width + frame.Width, Marshal.ReadInt32(info, 8));
                Assert.Equal(screen.WorkingArea.Height + frame.Height, Marshal.ReadInt32(info, 12));
                Assert.Equal(screen.WorkingArea.Left - screen.Bounds.Left - frame.Width / 2, Marshal.ReadInt32(info, 16));
                Assert.Equal(screen.WorkingArea.Top - screen.Bounds.Top - frame.Height / 2, Marshal.ReadInt32(info, 20));
            });
        }
        finally
        {
            Marshal.FreeHGlobal(info);
        }
        Close(window);
    }

    [Fact]
    public void Renderer_DrawsSeparatorFillsRedCloseHoverAndCheckedUnderline()
    {
        var renderer = new CaptionRenderer();
        using (var strip = new ToolStrip { AutoSize = false, Size = new Size(200, 30) })
        using (var bitmap = new Bitmap(200, 30))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            var tab = new ToolStripButton("游戏 1") { Checked = true, AutoSize = false, Size = new Size(60, 30) };
            var close = new ToolStripButton("x") { Name = "closeWindow", AutoSize = false, Size = new Size(40, 30) };
            var plain = new ToolStripButton("y") { AutoSize = false, Size = new Size(40, 30) };
            strip.Items.AddRange(new ToolStripItem[] { tab, close, plain });
            // Alpha is masked off so only the RGB is compared.
            Func<int, int, int> pixel = (x, y) => bitmap.GetPixel(x, y).ToArgb() & 0xffffff;

            renderer.DrawToolStripBorder(new ToolStripRenderEventArgs(graphics, strip));
            // The border is checked on the bottom row, y = 29 of the 30 px strip.
            Assert.Equal(0x304852, pixel(100, 29));

            renderer.DrawButtonBackground(new ToolStripItemRenderEventArgs(graphics, tab));
            // A checked tab gets a fill inside and an Accent-colored underline on its bottom row.
            Assert.Equal(0x1c3842, pixel(30, 10));
            Assert.Equal(CaptionRenderer.Accent.ToArgb() & 0xffffff, pixel(30, 29));

            // Clearing to black shows that a plain button that is neither checked nor selected
            // paints nothing.
            graphics.Clear(Color.Black);
            renderer.DrawButtonBackground(new ToolStripItemRenderEventArgs(graphics, plain));
            Assert.Equal(0, pixel(20, 10));
            plain.Select();
            renderer.DrawButtonBackground(new ToolStripItemRenderEventArgs(graphics, plain));
            Assert.Equal(0x2d4550, pixel(20, 10));
            // The button named "closeWindow" turns red when selected, where the plain button gets
            // the ordinary hover fill.
            close.Select();
            renderer.DrawButtonBackground(new ToolStripItemRenderEventArgs(graphics, close));
            Assert.Equal(0xaa3239, pixel(20, 10));
        }
    }
}
