/*
 * Routes a connection's traffic through per-object helpers kept in weak tables, and reaches
 * private members of the channel, bridge and form objects by reflection. Outgoing bytes go through
 * one PrioritySender per channel, created on first use. Bootstrap must run after connecting, to
 * tune TCP, exchange the offer string and start the heartbeat, and Close tears these down.
 * Dispatch sends incoming file packets to a bounded queue and tries the screen and USB handlers
 * before the bridge's own. Form hooks schedule reconnects with growing delays, and SafeImage
 * checks JPEG dimensions before decoding.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace ZalnoVo.Performance {
    public static class Transport {
        /// <summary>
        /// The table is keyed weakly on the channel, so a Wire lives only while its channel is
        /// referenced and needs no explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Wire> wires = new ConditionalWeakTable<object, Wire>();
        private sealed class Wire {
            public object Channel;
            public PrioritySender Sender;
            public System.Threading.Timer Heartbeat;
        }
        /// <summary>
        /// Unwraps TargetInvocationException so that callers see the exception SendRaw itself
        /// threw, not the reflection wrapper.
        /// </summary>
        private static void RawSend(object channel, byte[] bytes) {
            try {
                channel.GetType().GetMethod("SendRaw", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(channel, new object[] { bytes });
            } catch (TargetInvocationException error) { throw error.InnerException ?? error; }
        }
        private static Wire GetWire(object channel) {
            // GetValue keeps one Wire per channel even when calls race. If sending fails, the
            // sender's error callback disposes the channel and swallows any failure from Dispose.
            return wires.GetValue(channel, delegate(object c) {
                var wire = new Wire { Channel = c };
                wire.Sender = new PrioritySender(delegate(byte[] bytes) { RawSend(c, bytes); }, delegate(Exception error) { try { ((IDisposable)c).Dispose(); } catch { } });
                return wire;
            });
        }
        /// <summary>
        /// Allows encoding only when ScreenFlow is ready and the sender holds no pending screen
        /// frame, so frames are not produced faster than they drain.
        /// </summary>
        public static bool CanEncodeScreen(object channel) { return ScreenFlow.Ready(channel) && !GetWire(channel).Sender.HasPendingScreen; }
        public static void Send(object channel, byte[] bytes) { GetWire(channel).Sender.Send(bytes); }
        /// <summary>
        /// Disables Nagle batching and enables keepalive. The 12-byte buffer holds the three 32-bit
        /// fields of the Windows keepalive setting: on, 10000 ms idle before the first probe, and
        /// 2000 ms between probes. Sockets or platforms that reject these options are ignored.
        /// </summary>
        public static void ConfigureTcp(TcpClient client) { try { client.NoDelay = true; client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); byte[] keepAlive = new byte[12]; Buffer.BlockCopy(BitConverter.GetBytes(1u), 0, keepAlive, 0, 4); Buffer.BlockCopy(BitConverter.GetBytes(10000u), 0, keepAlive, 4, 4); Buffer.BlockCopy(BitConverter.GetBytes(2000u), 0, keepAlive, 8, 4); client.Client.IOControl(IOControlCode.KeepAliveValues, keepAlive, null); } catch (SocketException) { } catch (PlatformNotSupportedException) { } }
        public static void Bootstrap(object channel) {
            var type = channel.GetType();
            var tcp = type.GetField("tcp", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(channel) as TcpClient;
            if (tcp != null) ConfigureTcp(tcp);
            byte[] offer = Encoding.ASCII.GetBytes("\x06ZALNOVO/3:TRUST:SCREEN-RECT-ACK:ONDEMAND");
            // The offer goes out directly because no Wire exists for this channel until the
            // handshake succeeds.
            RawSend(channel, offer);
            var receive = type.GetMethod("Receive");
            byte[] reply;
            try { reply = (byte[])receive.Invoke(channel, null); } catch (TargetInvocationException error) { throw error.InnerException ?? error; }
            // The peer must echo the offer exactly. Any other reply aborts with an IOException
            // before a Wire or heartbeat is created.
            if (Encoding.ASCII.GetString(reply) != Encoding.ASCII.GetString(offer)) throw new IOException("Karşı uygulamanın sürümü eski. İki uçtaki uygulamaları birlikte güncelleyin.");
            var wire = GetWire(channel);
            // Queues the single byte 5 every 3000 ms, starting 3000 ms from now. Errors are
            // swallowed so a failed send never escapes on the timer thread.
            wire.Heartbeat = new System.Threading.Timer(delegate { try { wire.Sender.Send(new byte[] { 5 }); } catch { } }, null, 3000, 3000);
        }
        /// <summary>
        /// Entries stay in the table after Close and only vanish when the channel is collected.
        /// </summary>
        public static void Close(object channel) { ScreenFlow.Close(channel); Wire wire; if (wires.TryGetValue(channel, out wire)) { if (wire.Heartbeat != null) wire.Heartbeat.Dispose(); wire.Sender.Dispose(); } }
        private static bool RawHandle(object bridge, byte[] bytes) {
            try { return (bool)bridge.GetType().GetMethod("HandleRaw", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bridge, new object[] { bytes }); } catch (TargetInvocationException error) { throw error.InnerException ?? error; }
        }
        /// <summary>
        /// The presence of a key marks a bridge as closed, and the stored object is only a
        /// placeholder.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> closedBridges = new ConditionalWeakTable<object, object>();
        private static readonly ConditionalWeakTable<object, DispatchState> dispatches = new ConditionalWeakTable<object, DispatchState>();
        private sealed class DispatchState { public object Bridge; public BoundedWork Files; }
        public static bool Dispatch(object bridge, byte[] bytes) {
            if (bytes == null || bytes.Length == 0) return false;
            object closed; if (closedBridges.TryGetValue(bridge, out closed)) return true;
            // Leading bytes 60 through 69 are file packets. They are handled off the caller's
            // thread by a per-bridge BoundedWork with a 4 MiB bound, and Dispatch reports them as
            // handled at once.
            if (bytes[0] >= 60 && bytes[0] <= 69) {
                var state = dispatches.GetValue(bridge, delegate(object b) {
                    var dispatch = new DispatchState { Bridge = b };
                    // On overflow, the callback ends the file feature and sends a packet that
                    // starts with 69. It carries the Int32 read from bytes 1 to 4 of the rejected
                    // packet, or 1 when that packet is shorter than 5 bytes, followed by the text
                    // length and the text.
                    dispatch.Files = new BoundedWork(delegate(byte[] p) { RawHandle(b, p); }, 4 * 1024 * 1024, delegate(byte[] bad) {
                        try {
                            var fileType = b.GetType().Assembly.GetType("ZalnoVo.Files.FileFeature");
                            fileType.GetMethod("Disconnected").Invoke(null, new object[] { b });
                            object channel = b.GetType().GetField("channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(b);
                            byte[] text = Encoding.UTF8.GetBytes("Disk veya aktarım alıcısı yetişemedi; dosya aktarımı iptal edildi.");
                            using (MemoryStream s = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(s)) { w.Write((byte)69); w.Write(bad.Length >= 5 ? BitConverter.ToInt32(bad, 1) : 1); w.Write(text.Length); w.Write(text); Send(channel, s.ToArray()); }
                        } catch { }
                    });
                    return dispatch;
                });
                // CloseBridge may run between the first check and the creation of this state. It
                // disposes only a state that already exists, so a state made after it is disposed
                // here.
                if (closedBridges.TryGetValue(bridge, out closed)) { state.Files.Dispose(); return true; }
                state.Files.Enqueue(bytes);
                return true;
            }
            // Non-file packets try ScreenFlow, then UsbFlow, and fall back to the bridge's own
            // handler, whose return value becomes the result.
            if (ScreenFlow.Handle(bridge, bytes)) return true;
            if (UsbFlow.Handle(bridge, bytes)) return true;
            return RawHandle(bridge, bytes);
        }
        /// <summary>
        /// Marks the bridge closed first so that Dispatch drops new packets, then aborts file work
        /// and disposes the file queue and the USB state. Failures from the file feature are
        /// ignored.
        /// </summary>
        public static void CloseBridge(object bridge) { closedBridges.GetValue(bridge, delegate { return new object(); }); try { var fileType = bridge.GetType().Assembly.GetType("ZalnoVo.Files.FileFeature"); if (fileType != null) fileType.GetMethod("AbortFast").Invoke(null, new object[] { bridge }); } catch {} DispatchState state; if (dispatches.TryGetValue(bridge, out state)) state.Files.Dispose(); UsbFlow.Dispose(bridge); }
        /// <summary>
        /// Runs on the thread pool so the caller does not wait for the file feature, and any
        /// failure there is swallowed.
        /// </summary>
        public static void FilesDisconnectedAsync(object bridge) { ThreadPool.QueueUserWorkItem(delegate { try { var fileType = bridge.GetType().Assembly.GetType("ZalnoVo.Files.FileFeature"); if (fileType != null) fileType.GetMethod("Disconnected").Invoke(null, new object[] { bridge }); } catch { } }); }
        private sealed class FormState { public Form Form; public bool Closing; public bool Stopped; public int Retry; public System.Windows.Forms.Timer Timer; }
        private static readonly ConditionalWeakTable<Form, FormState> forms = new ConditionalWeakTable<Form, FormState>();
        /// <summary>
        /// Resetting Retry means the next unplanned drop waits 2 seconds again.
        /// </summary>
        public static void SessionReady(Form form) { FormState state; if (forms.TryGetValue(form, out state)) { state.Retry = 0; if (state.Timer != null) state.Timer.Stop(); } }
        private static bool Preview(Form form) { var field = form.GetType().GetField("previewMode", BindingFlags.Instance | BindingFlags.NonPublic); return field != null && (bool)field.GetValue(form); }
        /// <summary>
        /// Preview-mode forms get no state. Closing the form stops any pending retry, and
        /// FormClosed disposes the timer.
        /// </summary>
        public static void FormInit(Form form) { if (form == null || Preview(form)) return; forms.GetValue(form, delegate(Form f) { var state = new FormState { Form = f }; f.FormClosing += delegate { state.Closing = true; if (state.Timer != null) state.Timer.Stop(); }; f.FormClosed += delegate { if (state.Timer != null) state.Timer.Dispose(); }; return state; }); }
        public static void SessionEnded(Form form, bool byUser) {
            // Only non-preview forms whose title begins with DaktiloClient, and which have
            // FormInit state, reconnect automatically.
            if (form == null || Preview(form) || !form.Text.StartsWith("DaktiloClient")) return;
            FormState state; if (!forms.TryGetValue(form, out state)) return;
            if (byUser) { state.Stopped = true; if (state.Timer != null) state.Timer.Stop(); return; }
            if (state.Closing || state.Stopped || form.IsDisposed) return;
            // The tick runs once per schedule and rechecks closing, stopping, disposal and the
            // form's active flag before calling Start(true).
            if (state.Timer == null) { state.Timer = new System.Windows.Forms.Timer(); state.Timer.Tick += delegate { state.Timer.Stop(); if (state.Closing || state.Stopped || form.IsDisposed) return; var active = form.GetType().GetField("active", BindingFlags.Instance | BindingFlags.NonPublic); if (active != null && (bool)active.GetValue(form)) return; SetLabel(form, "status", "Bağlantı yeniden kuruluyor; cihaz ID’niz korunuyor."); form.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { true }); }; }
            // Backoff doubles and is capped. Retry 1 to 4 gives 2, 4, 8 and 16 seconds, and Retry
            // 5 gives 1000 << 5 = 32000 ms, clamped to 30000.
            state.Retry = Math.Min(5, state.Retry + 1); state.Timer.Interval = Math.Min(30000, 1000 << state.Retry); SetLabel(form, "status", "Bağlantı kesildi. " + (state.Timer.Interval / 1000) + " saniye sonra aynı cihaz ID’siyle tekrar denenecek."); state.Timer.Start();
        }
        private static void SetLabel(Form form, string name, string text) { var field = form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic); var label = field == null ? null : field.GetValue(form) as Label; if (label != null) label.Text = text; }
        /// <summary>
        /// Scans JPEG markers for the frame header and rejects images before GDI+ has to decode
        /// them.
        /// </summary>
        public static Image SafeImage(Stream stream) {
            long original = stream.Position;
            try {
                if (stream.ReadByte() != 0xff || stream.ReadByte() != 0xd8) throw new IOException("Ekran görüntüsü JPEG değil.");
                bool frame = false;
                while (stream.Position < stream.Length) {
                    // Skips ordinary data bytes and any run of 0xFF fill bytes before a marker
                    // code.
                    int data = stream.ReadByte(); if (data < 0) throw new IOException("JPEG eksik."); if (data != 0xff) continue; do { data = stream.ReadByte(); } while (data == 0xff);
                    // End of image or start of scan stops the search, so a header that appears
                    // later is not found.
                    if (data == 0xd9 || data == 0xda) break;
                    // Stuffed zeros, SOI and restart markers have no length field, so they are
                    // skipped.
                    if (data == 0x00 || data == 0xd8 || (data >= 0xd0 && data <= 0xd7)) continue;
                    int hi = stream.ReadByte(), lo = stream.ReadByte(); if (hi < 0 || lo < 0) throw new IOException("JPEG eksik.");
                    // The length counts its own two bytes, so a value below 2, or one that runs
                    // past the end of the stream, is rejected.
                    int length = (hi << 8) | lo; if (length < 2 || stream.Position + length - 2 > stream.Length) throw new IOException("JPEG boyutu geçersiz.");
                    // SOF markers exclude C4, C8 and CC. After the precision byte come height and
                    // then width. 4096×1024 = 4194304 passes, but 4096×2048 exceeds the pixel
                    // limit.
                    if (data >= 0xc0 && data <= 0xc3 || data >= 0xc5 && data <= 0xc7 || data >= 0xc9 && data <= 0xcb || data >= 0xcd && data <= 0xcf) { if (length < 7) throw new IOException("JPEG başlığı geçersiz."); stream.ReadByte(); int high = stream.ReadByte() << 8 | stream.ReadByte(); int wide = stream.ReadByte() << 8 | stream.ReadByte(); if (wide <= 0 || high <= 0 || wide > 4096 || high > 4096 || (long)wide * high > 4194304) throw new IOException("Ekran görüntüsü çok büyük."); frame = true; break; }
                    stream.Position += length - 2;
                }
                if (!frame) throw new IOException("JPEG boyut bilgisi yok.");
            } finally { stream.Position = original; }
            // The finally block has already restored the starting position, so the decoder reads
            // the whole image.
            return Image.FromStream(stream);
        }
    }
}
