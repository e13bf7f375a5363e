/*
 * Draws a fixed 480-pixel-wide uninstaller window entirely in OnPaint, while subclasses supply the
 * body drawing, the footer button list and what a click does. A mouse move resolves the pointer
 * first against enabled buttons from Buttons() and then against the subclass's HitExtra areas, and
 * stores the resulting id in hover. A left press is dispatched the same way, to OnButton or
 * OnExtraDown. Buttons() is called on every move, press and paint, so subclasses build the list
 * from current state, usually through Footer. Static helpers find and close app processes started
 * from the install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

/*
 * Janela base do desinstalador: tamanho fixo, pintada pela própria classe, com os
 * botões no rodapé.
 */

internal abstract class BrandForm : Form
{
    /// <summary>
    /// Client heights passed to SetHeight; the width always stays at W.
    /// </summary>
    protected const int DEFAULT_H = 420;
    protected const int COMPACT_H = 240;
    const int W = 480;

    protected static readonly Color Danger = Color.FromArgb(200, 40, 40);
    static readonly Color Accent = Color.FromArgb(40, 90, 210);
    static readonly Color Ink = Color.FromArgb(30, 30, 36);
    static readonly Color Faint = Color.FromArgb(110, 110, 120);
    static readonly Color Line = Color.FromArgb(215, 215, 222);
    static readonly Color Soft = Color.FromArgb(230, 238, 252);
    static readonly Color HoverBack = Color.FromArgb(243, 244, 247);

    static readonly Font TitleFont = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold, GraphicsUnit.Pixel);
    static readonly Font BodyFont = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>
    /// Null when nothing clickable is under the pointer; OnPaint compares it with Btn.Id to pick
    /// hover colours.
    /// </summary>
    protected string hover;     // id do botão ou da área sob o mouse

    protected BrandForm(string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // ShowCloseButton is read from the base constructor, so a subclass override runs before
        // the subclass constructor body and cannot rely on state set there.
        ControlBox = ShowCloseButton;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        DoubleBuffered = true;
        SetHeight(DEFAULT_H);
    }

    protected int H { get { return ClientSize.Height; } }
    protected void SetHeight(int h) { ClientSize = new Size(W, h); }

    /// <summary>
    /// When false, OnFormClosing cancels every close request, including Close() called from code.
    /// </summary>
    protected virtual bool Closable { get { return true; } }
    protected virtual bool ShowCloseButton { get { return true; } }

    protected abstract List<Btn> Buttons();
    protected abstract void DrawBody(Graphics g);
    protected abstract void OnButton(string id);
    /// <summary>
    /// Returns an id for a clickable non-button area, such as a list row, or null for none.
    /// </summary>
    protected virtual string HitExtra(PointF p) { return null; }
    protected virtual bool OnExtraDown(string id, PointF p) { return false; }

    // true após trocar de tela: o hover da tela anterior deixa de valer
    protected void Redraw(bool resetHover)
    {
        if (resetHover) hover = null;
        Invalidate();
    }

    protected sealed class Btn
    {
        public string Id, Text;
        public RectangleF Rect;
        public bool Primary, Enabled, Danger;
    }

    // dispõe os botões da direita para a esquerda, no rodapé
    protected sealed class Footer
    {
        readonly List<Btn> list;
        readonly float top;
        float right = W - 32;

        /// <summary>
        /// Buttons are 36 px tall, so top = h - 60 leaves 24 px below them, e.g. 360 for DEFAULT_H
        /// and 180 for COMPACT_H.
        /// </summary>
        public Footer(List<Btn> list, int h) { this.list = list; top = h - 60; }

        public void Add(string id, string text, int width, bool primary, bool enabled, bool danger)
        {
            // The first Add is the rightmost: with width 120 it spans 328..448, and right becomes
            // 320; a second width-100 button then spans 220..320.
            right -= width;
            list.Add(new Btn { Id = id, Text = text, Rect = new RectangleF(right, top, width, 36),
                               Primary = primary, Enabled = enabled, Danger = danger });
            right -= 8;
        }
    }

    /* ------------------------------------------------------------ */
    Btn ButtonAt(PointF p)
    {
        // Disabled buttons are skipped, so a point over one falls through to HitExtra.
        foreach (var b in Buttons())
            if (b.Enabled && b.Rect.Contains(p)) return b;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var b = ButtonAt(e.Location);
        string id = b != null ? b.Id : HitExtra(e.Location);
        // Repaints only when the hovered id actually changes, not on every move.
        if (id != hover) { hover = id; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Redraw(true);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        var b = ButtonAt(e.Location);
        // A button takes priority over an extra area under the same point, and OnExtraDown's
        // result is not used here.
        if (b != null) { OnButton(b.Id); return; }
        string id = HitExtra(e.Location);
        if (id != null) OnExtraDown(id, e.Location);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!Closable) e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawBody(g);
        foreach (var b in Buttons())
        {
            // Disabled buttons use the grey line colour, danger buttons red, and the rest the
            // accent colour.
            Color c = !b.Enabled ? Line : b.Danger ? Danger : Accent;
            var r = b.Rect;
            // Primary buttons are filled with their colour; secondary buttons are white, or light
            // grey while hovered.
            using (var br = new SolidBrush(b.Primary ? c : b.Id == hover ? HoverBack : Color.White))
                g.FillRectangle(br, r);
            using (var pen = new Pen(c)) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            // A hovered primary button is darkened with a translucent black overlay, since its
            // fill cannot switch to the hover grey.
            if (b.Primary && b.Enabled && b.Id == hover)
                using (var br = new SolidBrush(Color.FromArgb(40, Color.Black))) g.FillRectangle(br, r);
            Write(g, b.Text, BodyFont, b.Primary ? Color.White : b.Enabled ? c : Faint, r, StringAlignment.Center);
        }
    }

    /* ------------------------------------------------------------ */
    static void Write(Graphics g, string s, Font f, Color c, RectangleF r, StringAlignment align)
    {
        // Text is always centred vertically in the rectangle; only the horizontal alignment
        // varies.
        using (var br = new SolidBrush(c))
        using (var sf = new StringFormat { Alignment = align, LineAlignment = StringAlignment.Center })
            g.DrawString(s, f, br, r, sf);
    }

    protected void Title(Graphics g, string text)
    {
        Write(g, text, TitleFont, Ink, new RectangleF(32, 76, W - 64, 32), StringAlignment.Near);
    }

    protected void Muted(Graphics g, string text, float y)
    {
        Write(g, text, BodyFont, Faint, new RectangleF(32, y, W - 64, 20), StringAlignment.Near);
    }

    protected void CenteredTitle(Graphics g, string text, float y)
    {
        Write(g, text, TitleFont, Ink, new RectangleF(0, y, W, 32), StringAlignment.Center);
    }

    protected void CenteredText(Graphics g, string text, float y, Color color)
    {
        Write(g, text, BodyFont, color, new RectangleF(24, y, W - 48, 40), StringAlignment.Center);
    }

    protected void DrawCheck(Graphics g, RectangleF r, string label, bool on, bool hovered, bool radio)
    {
        // The selected background wins over the hover background when both apply.
        if (on || hovered)
            using (var br = new SolidBrush(on ? Soft : HoverBack)) g.FillRectangle(br, r);
        // A 16-px box, 8 px from the left and centred vertically in the row.
        var box = new RectangleF(r.X + 8, r.Y + (r.Height - 16) / 2, 16, 16);
        using (var pen = new Pen(on ? Accent : Faint, 1.5f))
        {
            if (radio) g.DrawEllipse(pen, box);
            else g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
        }
        if (on)
        {
            // Shrinking by 4 on each side leaves an 8-px inner mark centred in the box.
            box.Inflate(-4, -4);
            using (var br = new SolidBrush(Accent))
            {
                if (radio) g.FillEllipse(br, box);
                else g.FillRectangle(br, box);
            }
        }
        // The label starts 34 px in, 10 px past the right edge of the box.
        Write(g, label, BodyFont, Ink, new RectangleF(r.X + 34, r.Y, r.Width - 34, r.Height), StringAlignment.Near);
    }

    // rótulo, barra preenchida até percent e, se pedido, o percentual arredondado
    protected void DrawProgress(Graphics g, string label, double percent, bool showPercent)
    {
        var line = new RectangleF(32, 212, W - 64, 20);
        Write(g, label, BodyFont, Faint, line, StringAlignment.Near);
        // Math.Round(double) rounds halves to even, so 12.5 shows as "12%".
        if (showPercent) Write(g, Math.Round(percent) + "%", BodyFont, Faint, line, StringAlignment.Far);
        using (var br = new SolidBrush(Line)) g.FillRectangle(br, 32, 240, W - 64, 8);
        // Expects percent in 0..100; for example, 50 fills 208 of the 416-px track.
        using (var br = new SolidBrush(Accent)) g.FillRectangle(br, 32, 240, (float)((W - 64) * percent / 100), 8);
    }

    protected void DrawAppRunning(Graphics g)
    {
        CenteredTitle(g, "O " + BuildInfo.ProductName + " está aberto", 72);
        CenteredText(g, "Feche o " + BuildInfo.ProductName + " para continuar a desinstalação.", 112, Faint);
    }

    /* ------------------------------------------------------------ */
    // processos do app que rodam a partir da pasta de instalação
    static List<Process> AppProcesses(string installDir)
    {
        var list = new List<Process>();
        if (string.IsNullOrEmpty(installDir)) return list;
        // The trailing separator makes the prefix test match only files inside the folder, so a
        // sibling folder such as "app2" does not match "app".
        string dir = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var p in Process.GetProcessesByName(BuildInfo.ProductName))
        {
            try
            {
                // Reading MainModule can throw for processes that cannot be inspected, and those
                // are skipped.
                if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) list.Add(p);
            }
            catch { }
        }
        return list;
    }

    protected static bool IsAppRunning(string installDir) { return AppProcesses(installDir).Count > 0; }

    protected static void CloseApp(string installDir)
    {
        foreach (var p in AppProcesses(installDir))
        {
            // Failures are swallowed per process, so the remaining processes are still handled.
            try
            {
                // sem janela para fechar, ou ainda aberto após 5 s: encerra o processo
                if (!p.CloseMainWindow() || !p.WaitForExit(5000))
                {
                    p.Kill();
                    // Gives a killed process up to 2 s to exit before moving on.
                    p.WaitForExit(2000);
                }
            }
            catch { }
        }
    }
}
