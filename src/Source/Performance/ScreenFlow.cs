/*
 * Handles the screen-request and acknowledgement packet kinds for a session. A request captures
 * the primary screen, scales it down if it is large, and sends kind 21, then the screen's X, Y,
 * width and height as four Int32s, then a JPEG, which makes 17 header bytes. A channel that has
 * been sent a frame stays marked in a weak table until its acknowledgement or Close removes the
 * mark; Ready reports whether a channel is unmarked.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZalnoVo.Performance {
    /* Screen sharing as the handshake offers it (SCREEN-RECT-ACK:ONDEMAND): the operator's request (20) gets one JPEG frame with its rectangle (21); the next waits for the operator's acknowledgement (22). */
    public static class ScreenFlow {
        public const byte Request = 20, Frame = 21, Ack = 22;
        /// <summary>
        /// Keys are held weakly, so a collected channel loses its mark too; the value object only
        /// marks presence.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> unacknowledged = new ConditionalWeakTable<object, object>();
        public static bool Ready(object channel) { object sent; return !unacknowledged.TryGetValue(channel, out sent); }
        public static void Close(object channel) { unacknowledged.Remove(channel); }
        public static bool Handle(object bridge, byte[] packet) {
            // Any other kind returns false and is left to other handling.
            if (packet[0] != Request && packet[0] != Ack) return false;
            // The channel is read by reflection from the bridge's private instance field named
            // channel.
            object channel = bridge.GetType().GetField("channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bridge);
            if (packet[0] == Ack) { Close(channel); return true; }
            // A request that Transport declines is still consumed: true is returned and nothing is
            // sent.
            if (!Transport.CanEncodeScreen(channel)) return true;
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            // Caps the longer side at 4096 and the area at 4194304 pixels, and never enlarges.
            // Example: 3840x2160 gives min(1.07, 2048/2880) ≈ 0.711, so roughly 2730x1536.
            double scale = Math.Min(1.0, Math.Min(4096.0 / Math.Max(bounds.Width, bounds.Height), Math.Sqrt(4194304.0 / ((double)bounds.Width * bounds.Height))));
            using (Bitmap shot = new Bitmap(bounds.Width, bounds.Height))
            using (MemoryStream s = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(s)) {
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                w.Write(Frame); w.Write(bounds.X); w.Write(bounds.Y); w.Write(bounds.Width); w.Write(bounds.Height); w.Flush();
                if (scale >= 1) shot.Save(s, ImageFormat.Jpeg);
                else using (Bitmap frame = new Bitmap(shot, Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)))) frame.Save(s, ImageFormat.Jpeg);
                // GetValue adds the mark only if it is absent, and it is set before the frame
                // leaves, so the mark exists by the time the operator could acknowledge.
                unacknowledged.GetValue(channel, delegate { return new object(); });
                Transport.Send(channel, s.ToArray());
            }
            return true;
        }
    }
}
