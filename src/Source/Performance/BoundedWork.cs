/*
 * Runs byte packets through one worker thread in the order they were accepted, and keeps a running
 * total of queued bytes against a fixed capacity. Enqueue starts the thread on the first accepted
 * packet and pulses it. A packet that would exceed capacity goes to the overflow callback on the
 * caller's thread instead. Dispose stops intake and drops anything still queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalnoVo.Performance {
    /* One background worker in arrival order; a packet that would take the queued bytes past capacity goes to overflow instead. */
    public sealed class BoundedWork : IDisposable {
        private readonly object gate = new object(); private readonly Queue<byte[]> queue = new Queue<byte[]>();
        /// <summary>
        /// queued is the byte total of packets still waiting in the queue; it falls when the worker
        /// dequeues a packet, not when work finishes.
        /// </summary>
        private readonly Action<byte[]> work, overflow; private readonly long capacity; private long queued; private bool closed, started;
        public BoundedWork(Action<byte[]> work, long capacityBytes, Action<byte[]> overflow) { this.work = work; capacity = capacityBytes; this.overflow = overflow; }
        public void Enqueue(byte[] bytes) {
            lock (gate) {
                // After Dispose a packet is dropped silently; it is neither queued nor passed to
                // overflow.
                if (closed) return;
                // Example: with capacity 4 MiB and 3 MiB queued, a 1 MiB packet fits exactly,
                // while a 2 MiB packet goes to overflow.
                if (queued + bytes.Length <= capacity) {
                    queue.Enqueue(bytes); queued += bytes.Length;
                    if (!started) { started = true; new Thread(Run) { IsBackground = true }.Start(); }
                    Monitor.Pulse(gate); return;
                }
            }
            // Overflow runs after the lock is released, so a slow callback holds up neither other
            // Enqueue calls nor the worker.
            overflow(bytes);
        }
        /// <summary>
        /// Exceptions from work are swallowed so one failing packet does not stop the worker; once
        /// closed, it returns without running what was queued.
        /// </summary>
        private void Run() { while (true) { byte[] bytes; lock (gate) { while (!closed && queue.Count == 0) Monitor.Wait(gate); if (closed) return; bytes = queue.Dequeue(); queued -= bytes.Length; } try { work(bytes); } catch { } } }
        public void Dispose() { lock (gate) { closed = true; queue.Clear(); queued = 0; Monitor.PulseAll(gate); } }
    }
}
