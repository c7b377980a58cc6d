/*
 * A text-less flat button that paints a green chat-bubble icon at its centre. When clicked, it
 * opens a fixed contact link through the shell. If that fails, a message box shows the address
 * together with the error text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RemoteDaktilo
{
    internal sealed class WhatsAppContact : Button
    {
        internal const string ContactUrl = "https://wa.me/900000000000";
        public WhatsAppContact()
        {
            // The caption stays empty because the icon is painted in OnPaint, and AccessibleName
            // gives screen readers the label instead.
            Text = "";
            AccessibleName = "WhatsApp üzerinden ZalnoVo’ya mesaj yaz";
            Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            ForeColor = Brand.Text;
            BackColor = Color.FromArgb(27, 39, 35);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Color.FromArgb(49, 85, 66);
            FlatAppearance.BorderSize = 1;
            TextAlign = ContentAlignment.MiddleCenter;
            Padding = new Padding(0);
            Cursor = Cursors.Hand;
            Click += delegate
            {
                // UseShellExecute is set so the link opens in the default browser; on .NET Core it
                // defaults to false, and then starting a URL fails.
                try { Process.Start(new ProcessStartInfo(ContactUrl) { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(this.FindForm(), "WhatsApp açılamadı. Tarayıcınızdan https://wa.me/900000000000 adresini açabilirsiniz.\n" + ex.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The icon is at most 32 units and 12 less than the height: a 40-pixel-high button
            // gets 28, so a scale of 0.875.
            float size = Math.Min(32F, this.Height - 12F);
            float x = (this.Width - size) / 2F, y = (this.Height - size) / 2F;
            // Saving and restoring the graphics state keeps the translate and scale from affecting
            // later painting.
            GraphicsState state = e.Graphics.Save();
            e.Graphics.TranslateTransform(x, y); e.Graphics.ScaleTransform(size / 32F, size / 32F);
            // Shapes are drawn in a 32 by 32 box: a filled circle plus a small tail polygon at the
            // lower left, then a white ring and tail outline.
            using (SolidBrush green = new SolidBrush(Color.FromArgb(37, 211, 102))) { e.Graphics.FillEllipse(green, 1, 1, 29, 29); e.Graphics.FillPolygon(green, new Point[] { new Point(2, 23), new Point(0, 32), new Point(10, 29) }); }
            using (Pen pen = new Pen(Color.White, 1.5F)) { e.Graphics.DrawArc(pen, 5, 5, 21, 21, 140, 300); e.Graphics.DrawLines(pen, new Point[] { new Point(6, 22), new Point(4, 28), new Point(11, 26) }); }
            using (GraphicsPath p = new GraphicsPath())
            {
                // Beziers and lines trace a closed handset shape that is filled in white inside
                // the bubble.
                p.AddBezier(10, 9, 8, 8, 7, 11, 9, 16); p.AddBezier(9, 16, 12, 22, 18, 25, 22, 22); p.AddLine(22, 22, 23, 19); p.AddLine(23, 19, 18, 17);
                p.AddLine(18, 17, 16, 19); p.AddBezier(16, 19, 13, 18, 11, 15, 11, 13); p.AddLine(11, 13, 13, 12); p.AddLine(13, 12, 11, 9); p.CloseFigure();
                using (SolidBrush white = new SolidBrush(Color.White)) { e.Graphics.FillPath(white, p); }
            }
            e.Graphics.Restore(state);
        }
    }
}
