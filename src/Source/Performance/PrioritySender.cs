/*
 * Serialises writes on one background thread started by the first Send, using two FIFO queues.
 * Packets whose first byte is ScreenFlow.Frame wait in the screen queue and all others in the
 * urgent queue, and the writer drains urgent before taking a frame. HasPendingScreen reports a
 * frame that is queued or being written. A send failure closes the sender, reports the exception
 * to onError and ends the thread, after which Send throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalnoVo.Performance {
    /* One background writer for a channel: packets go out in order, other packets ahead of screen frames. */
    public sealed class PrioritySender : IDisposable {
        private readonly object gate = new object(); private readonly Queue<byte[]> urgent = new Queue<byte[]>(); private readonly Queue<byte[]> screen = new Queue<byte[]>();
        private readonly Action<byte[]> send; private readonly Action<Exception> onError; private bool closed, writingScreen, started;
        public PrioritySender(Action<byte[]> send, Action<Exception> onError) { this.send = send; this.onError = onError; }
        public bool HasPendingScreen { get { lock (gate) return writingScreen || screen.Count > 0; } }
        public void Send(byte[] bytes) {
            lock (gate) {
                if (closed) throw new IOException("Bağlantı kapalı.");
                (bytes.Length > 0 && bytes[0] == ScreenFlow.Frame ? screen : urgent).Enqueue(bytes);
                if (!started) { started = true; new Thread(Run) { IsBackground = true }.Start(); }
                Monitor.Pulse(gate);
            }
        }
        private void Run() {
            while (true) {
                // writingScreen is set only when a frame is taken, so HasPendingScreen stays true
                // during that write even if the screen queue is already empty.
                byte[] bytes; lock (gate) { while (!closed && urgent.Count == 0 && screen.Count == 0) Monitor.Wait(gate); if (closed) return; writingScreen = urgent.Count == 0; bytes = writingScreen ? screen.Dequeue() : urgent.Dequeue(); }
                // An urgent packet that arrives while a frame is being written waits for that
                // write; it overtakes only frames still in the queue.
                try { send(bytes); } catch (Exception error) { Dispose(); onError(error); return; } finally { lock (gate) writingScreen = false; }
            }
        }
        public void Dispose() { lock (gate) { closed = true; urgent.Clear(); screen.Clear(); Monitor.PulseAll(gate); } }
    }
}
