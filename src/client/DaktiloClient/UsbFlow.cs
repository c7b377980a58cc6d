/*
 * Routes incoming USB frames for a bridge object that it reaches only through reflection. Control
 * frames (kinds 43 and 45) go to a small per-bridge work queue that runs list or bind commands.
 * Per-connection frames (40, 41, 42) go to a Flow, whose own background thread passes them to the
 * bridge's HandleRaw in arrival order. Replies and close notices go through a separate
 * notification queue, so Handle never waits on a send. Dispose marks the state disposed, stops
 * both queues and aborts every open flow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalnoVo.Performance {
    /* Detached USB acceptance, queueing, notification and abort helpers. */
    public static class UsbFlow {
        /// <summary>
        /// Per-bridge state is keyed weakly, so an entry lives only as long as its bridge is
        /// reachable elsewhere.
        /// </summary>
        private static readonly ConditionalWeakTable<object, State> states = new ConditionalWeakTable<object, State>();
        /// <summary>
        /// Reads an instance field of any visibility by name and throws MissingFieldException when
        /// the field is absent.
        /// </summary>
        private static object Field(object target, string name) { FieldInfo f = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (f == null) throw new MissingFieldException(target.GetType().FullName, name); return f.GetValue(target); }
        /// <summary>
        /// Looks up a method by name alone and passes null as the target for static methods. It
        /// unwraps TargetInvocationException so callers catch the bridge's own exception.
        /// </summary>
        private static object Invoke(object target, string name, params object[] args) { BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic; MethodInfo m = target.GetType().GetMethod(name, flags); if (m == null) throw new MissingMethodException(target.GetType().FullName, name); try { return m.Invoke(m.IsStatic ? null : target, args); } catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; } }
        /// <summary>
        /// State is created on first use, and its constructor reads the bridge's host field, so a
        /// bridge without that field throws here.
        /// </summary>
        private static State Get(object bridge) { return states.GetValue(bridge, b => new State(b)); }
        /// <summary>
        /// Returns false only for frames it does not claim (null, empty, unknown kind, or a control
        /// frame on a non-host bridge). Returns true once a frame is consumed, even if it was
        /// rejected.
        /// </summary>
        public static bool Handle(object bridge, byte[] frame) {
            if (frame == null || frame.Length == 0) return false; byte kind = frame[0];
            if (kind != 40 && kind != 41 && kind != 42 && kind != 43 && kind != 45) return false;
            State s = Get(bridge); if (s.Disposed) return true;
            if (frame.Length < 5) { s.Report("USB protokol hatası: kısa paket."); return true; }
            // The connection id is bytes 1 to 4, read in the platform's byte order.
            int id = BitConverter.ToInt32(frame, 1);
            if (kind == 43 || kind == 45) {
                // Kind 43 must be exactly the 5-byte header, and kind 45 may be at most 32 bytes,
                // which leaves up to 27 bytes of bus id text.
                if (!s.Host) return false; if (((kind == 43 && frame.Length != 5) || (kind == 45 && frame.Length > 32)) ) { s.Report("USB denetim paketi geçersiz."); return true; }
                // The control queue holds 8 actions, and when it is full a kind 46 reply with id 0
                // is sent instead.
                Action control = () => s.Command(frame); if (!s.Controls.Add(control)) s.Reply(46, 0, "USB denetim kuyruğu dolu; isteği yeniden deneyin."); return true;
            }
            if (id <= 0) { s.Report("USB protokol hatası: geçersiz bağlantı kimliği."); return true; }
            // Kinds 40 and 42 carry no payload, and kind 41 may reach 65536 payload bytes plus the
            // header, so 65541 bytes in total; an oversize frame tears the connection down.
            if (((kind == 40 || kind == 42) && frame.Length != 5) || (kind == 41 && frame.Length > 65536 + 5)) { s.AbortId(id, "USB paketi boyut sınırını aştı.", true); return true; }
            if (kind == 40 && !s.Host) { s.AbortId(id, "USB açma isteği bu uçta kabul edilmedi.", true); return true; }
            // Lookup and insert share one lock, and ids recently recorded as closed are dropped
            // silently so late frames cannot reopen them.
            Flow f; lock (s.Gate) { if (s.Disposed || s.Closed.Contains(id)) return true; if (!s.Flows.TryGetValue(id, out f)) {
                // An unknown id becomes a new Flow only when a slot is free (fewer than 16) and
                // the frame is kind 40, or kind 41 for an id the bridge already has a link for; a
                // close frame or any refused id is just recorded as closed.
                if (kind == 42) { s.RememberClosed(id); f = null; }
                else if (s.Flows.Count >= MaxFlows) { s.RememberClosed(id); f = null; }
                else if (kind == 41 && !s.HasLink(id)) { s.RememberClosed(id); f = null; }
                else { f = new Flow(s, id); s.Flows.Add(id, f); }
            } }
            // A refused id has any bridge link closed and, unless the frame was itself a close,
            // gets a close notice.
            if (f == null) { s.CloseLink(id); if (kind != 42) s.NotifyClose(id, "USB bağlantısı kabul edilmedi veya artık açık değil."); return true; }
            // Add fails when the flow is closed or its queue limits would be exceeded.
            if (!f.Add(frame)) s.AbortId(id, "USB tüketicisi yetişemedi: 256 KiB/32 paket sınırı aşıldı; bu USB bağlantısı kapatıldı.", true);
            return true;
        }
        public static void Dispose(object bridge) { Get(bridge).Shutdown(); }
        /// <summary>
        /// Always throws InvalidOperationException.
        /// </summary>
        public static void DetachOwned(object bridge) { throw new InvalidOperationException("Host-only build"); }
        private const int MaxFlows = 16;
        private const int MaxQueuedBytes = 262144;
        private const int MaxQueuedFrames = 32;
        private const int MaxPayload = 65536;
        private sealed class State {
            /// <summary>
            /// Gate guards Flows, Closed and closedOrder. Disposed is volatile because flow threads
            /// and queued actions read it outside the lock.
            /// </summary>
            public readonly object Bridge; public readonly bool Host; public readonly object Gate = new object(); public volatile bool Disposed; public readonly Dictionary<int, Flow> Flows = new Dictionary<int, Flow>(); public readonly HashSet<int> Closed = new HashSet<int>(); private readonly Queue<int> closedOrder = new Queue<int>(); public readonly WorkQueue Controls; public readonly WorkQueue Notifications; private int detaching;
            public State(object bridge) { Bridge = bridge; Host = (bool)UsbFlow.Field(bridge, "host"); Controls = new WorkQueue(8); Notifications = new WorkQueue(32); }
            /// <summary>
            /// Returns false unless the bridge's links field is a ConcurrentDictionary of int to
            /// TcpClient that contains the id.
            /// </summary>
            public bool HasLink(int id) { var links = UsbFlow.Field(Bridge, "links") as System.Collections.Concurrent.ConcurrentDictionary<int, System.Net.Sockets.TcpClient>; return links != null && links.ContainsKey(id); }
            /// <summary>
            /// Keeps at most 256 recently closed ids in FIFO order, so the 257th one evicts the
            /// oldest, which can then be accepted again; callers hold Gate.
            /// </summary>
            public void RememberClosed(int id) { if (Closed.Add(id)) { closedOrder.Enqueue(id); while (closedOrder.Count > 256) Closed.Remove(closedOrder.Dequeue()); } }
            public void CloseLink(int id) { try { UsbFlow.Invoke(Bridge, "CloseLink", id); } catch (Exception ex) { Report("USB kapatma hatası: " + ex.Message); } }
            public void Report(string text) { try { UsbFlow.Invoke(Bridge, "Say", text); } catch { } }
            /// <summary>
            /// Disposed is checked again on the worker thread because shutdown may happen between
            /// queueing and running.
            /// </summary>
            public void Reply(byte kind, int id, string text) { if (Disposed) return; if (!Notifications.Add(() => { if (!Disposed) try { UsbFlow.Invoke(Bridge, "Send", kind, id, Encoding.UTF8.GetBytes(text)); } catch (Exception ex) { Report("USB yanıtı gönderilemedi: " + ex.Message); } })) Report("USB bildirim kuyruğu dolu; işlem sonucu iletilemedi."); }
            /// <summary>
            /// Reports the reason locally first, then queues an empty kind 42 frame for the peer.
            /// </summary>
            public void NotifyClose(int id, string reason) { Report(reason); if (Disposed) return; if (!Notifications.Add(() => { if (!Disposed) try { UsbFlow.Invoke(Bridge, "Send", (byte)42, id, new byte[0]); } catch (Exception ex) { Report("USB kapatma bildirimi gönderilemedi: " + ex.Message); } })) Report("USB kapatma bildirimi kuyruğu dolu; yerel bağlantı kapatıldı."); }
            /// <summary>
            /// The flow is removed and marked closed under Gate, but aborted and unlinked after the
            /// lock is released, so Flow's lock and bridge calls never run while Gate is held.
            /// </summary>
            public void AbortId(int id, string reason, bool notify) { Flow f = null; lock (Gate) { Flows.TryGetValue(id, out f); Flows.Remove(id); RememberClosed(id); } if (f != null) f.Abort(); CloseLink(id); if (notify) NotifyClose(id, reason); }
            /// <summary>
            /// The identity check keeps a finishing thread from removing a different Flow
            /// registered under the same id.
            /// </summary>
            public void Finished(Flow flow) { lock (Gate) { Flow f; if (Flows.TryGetValue(flow.Id, out f) && ReferenceEquals(f, flow)) Flows.Remove(flow.Id); RememberClosed(flow.Id); } }
            /// <summary>
            /// Runs on the Controls worker: kind 43 returns the client's device list as kind 44,
            /// and kind 45 binds a bus id and answers with kind 46.
            /// </summary>
            public void Command(byte[] frame) {
                if (Disposed) return; byte kind = frame[0]; try {
                    string client = UsbFlow.Invoke(Bridge, "Find", true) as string; if (client == null) { Reply(kind == 43 ? (byte)44 : (byte)46, 0, "Client USB paylaşım bileşeni bulunamadı."); return; }
                    // The bus id is decoded as strict UTF-8, where invalid bytes throw and are
                    // caught below, and must look like "1-4" before it goes into the command text.
                    if (kind == 43) { string data = UsbFlow.Invoke(Bridge, "Run", client, "list", false) as string; Reply(44, 0, data ?? "USB listesi alınamadı."); }
                    else { string bus = new UTF8Encoding(false, true).GetString(frame, 5, frame.Length - 5); if (!Regex.IsMatch(bus, @"^\d{1,4}-\d{1,4}$")) { Reply(46, 0, "Geçersiz USB bus ID."); return; } string msg = UsbFlow.Invoke(Bridge, "Run", client, "bind --busid " + bus, true) as string; Reply(46, 0, msg ?? "USB paylaşımı tamamlanamadı."); }
                } catch (Exception ex) { Reply(kind == 43 ? (byte)44 : (byte)46, 0, "USB işlemi başarısız: " + ex.Message); }
            }
            /// <summary>
            /// Returns true only for the caller whose exchange turns the flag from 0 to 1.
            /// </summary>
            public bool BeginDetach() { return Interlocked.CompareExchange(ref detaching, 1, 0) == 0; }
            public void EndDetach() { Interlocked.Exchange(ref detaching, 0); }
            /// <summary>
            /// Only the first call acts: flows are snapshotted and cleared under the lock, then the
            /// queues stop and each flow is aborted with its link closed.
            /// </summary>
            public void Shutdown() { Flow[] flows; lock (Gate) { if (Disposed) return; Disposed = true; flows = new List<Flow>(Flows.Values).ToArray(); Flows.Clear(); } Controls.Dispose(); Notifications.Dispose(); foreach (Flow f in flows) { f.Abort(); CloseLink(f.Id); } }
        }
        private sealed class Flow {
            private readonly State owner; private readonly object gate = new object(); private readonly Queue<byte[]> queue = new Queue<byte[]>(); private int bytes; private bool closed; private bool started; public readonly int Id;
            public Flow(State state, int id) { owner = state; Id = id; }
            /// <summary>
            /// Limits count whole frames, headers included: with 200000 bytes queued, a 65541-byte
            /// frame would reach 265541 and is refused. The worker thread starts on the first
            /// accepted frame.
            /// </summary>
            public bool Add(byte[] frame) { lock (gate) { if (closed || queue.Count >= MaxQueuedFrames || frame.Length > MaxQueuedBytes - bytes) return false; queue.Enqueue(frame); bytes += frame.Length; if (!started) { started = true; new Thread(Run) { IsBackground = true }.Start(); } Monitor.Pulse(gate); return true; } }
            public void Abort() { lock (gate) { closed = true; queue.Clear(); bytes = 0; Monitor.PulseAll(gate); } }
            private void Run() {
                // HandleRaw runs outside the lock so Add is never blocked by the bridge.
                try { while (true) { byte[] frame; lock (gate) { while (!closed && !owner.Disposed && queue.Count == 0) Monitor.Wait(gate); if (closed || owner.Disposed) return; frame = queue.Dequeue(); bytes -= frame.Length; }
                    // After a kind 40 frame the bridge must have created a link for this id, or
                    // the connection is aborted.
                    UsbFlow.Invoke(owner.Bridge, "HandleRaw", frame); if (frame[0] == 40 && !owner.HasLink(Id)) { owner.AbortId(Id, "USB yerel bağlantısı açılamadı.", true); return; }
                    // If an abort happened during HandleRaw, any link just opened is closed. A
                    // kind 42 frame ends the flow normally, and finally always unregisters it.
                    lock (gate) { if (closed || owner.Disposed) { owner.CloseLink(Id); return; } } if (frame[0] == 42) break; } }
                catch (Exception ex) { owner.AbortId(Id, "USB akışı durdu: " + ex.Message, true); }
                finally { owner.Finished(this); }
            }
        }
        private sealed class WorkQueue : IDisposable {
            private readonly object gate = new object(); private readonly Queue<Action> queue = new Queue<Action>(); private readonly int capacity; private bool closed; private bool started;
            public WorkQueue(int max) { capacity = max; }
            public bool Add(Action action) { lock (gate) { if (closed || queue.Count >= capacity) return false; queue.Enqueue(action); if (!started) { started = true; new Thread(Run) { IsBackground = true }.Start(); } Monitor.Pulse(gate); return true; } }
            /// <summary>
            /// One background thread runs actions in order and swallows their exceptions; Dispose
            /// drops pending actions and lets the thread exit.
            /// </summary>
            private void Run() { while (true) { Action a; lock (gate) { while (!closed && queue.Count == 0) Monitor.Wait(gate); if (closed) return; a = queue.Dequeue(); } try { a(); } catch { } } }
            public void Dispose() { lock (gate) { closed = true; queue.Clear(); Monitor.PulseAll(gate); } }
        }
    }
}
