/*
 * Routes file-transfer packets, meaning those whose first byte is 60 to 69, from a bridge object
 * to a FileSession that is created lazily for that bridge. The session's status text goes to a
 * footer label on a weakly held form. Per-bridge state sits in a ConditionalWeakTable keyed by the
 * bridge. Once AbortFast or Disconnected marks a bridge closed, no new session is created for it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZalnoVo.Files
{
    public sealed class Entry { public string Name; public string Path; public bool Directory; public long Bytes; }

    public static class FileFeature
    {
        private sealed class State { public FileSession Session; }
        /// <summary>
        /// Gate makes creation and closing mutually exclusive, so a session cannot appear after
        /// Closed is set; Closed is never reset.
        /// </summary>
        private sealed class Lifetime { public readonly object Gate = new object(); public bool Closed; public State State; }
        private static readonly ConditionalWeakTable<object, Lifetime> lifetimes = new ConditionalWeakTable<object, Lifetime>();
        private static WeakReference clientForm;

        private static State Get(object bridge)
        {
            Lifetime life = lifetimes.GetValue(bridge, _ => new Lifetime());
            lock (life.Gate)
            {
                if (life.Closed) return null;
                if (life.State != null) return life.State;
                // Reaches the bridge's non-public instance field "channel" and its Send method by
                // reflection, so outgoing bytes go straight to that channel.
                object channel = bridge.GetType().GetField("channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bridge);
                var send = channel.GetType().GetMethod("Send");
                var state = new State();
                // Unwraps TargetInvocationException so the session sees the channel's own
                // exception rather than the reflection wrapper.
                state.Session = new FileSession(true, bytes => { try { send.Invoke(channel, new object[] { bytes }); } catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; } });
                // Status text is marshalled to the UI thread. It is dropped if no form was set or
                // the form was collected, and skipped if the form has no footerText Label.
                state.Session.Status += text => { var form = clientForm == null ? null : clientForm.Target as Form; if (form == null) return; Post(form, () => { var f = form.GetType().GetField("footerText", BindingFlags.Instance | BindingFlags.NonPublic); var l = f == null ? null : f.GetValue(form) as Label; if (l != null) l.Text = text; }); };
                life.State = state;
                return state;
            }
        }

        public static bool Intercept(object bridge, byte[] packet)
        {
            // Returns false so the caller handles the packet itself; for example, packet[0] == 65
            // is taken and 70 is not.
            if (packet == null || packet.Length == 0 || packet[0] < 60 || packet[0] > 69) return false;
            State state = Get(bridge);
            if (state != null) state.Session.Handle(packet);
            // Still returns true after close, so file packets that arrive late are swallowed.
            return true;
        }

        public static void BuildUi(Form form) { clientForm = new WeakReference(form); }

        private static State Close(object bridge)
        {
            Lifetime life = lifetimes.GetValue(bridge, _ => new Lifetime());
            // Returns the existing state, or null if no session was ever created.
            lock (life.Gate) { life.Closed = true; return life.State; }
        }

        public static void AbortFast(object bridge)
        {
            State state = Close(bridge);
            if (state != null) state.Session.RequestAbort();
        }

        public static void Disconnected(object bridge)
        {
            State state = Close(bridge);
            if (state != null) state.Session.Dispose();
        }

        /// <summary>
        /// Skips disposed or handle-less controls and ignores InvalidOperationException from
        /// BeginInvoke, so that update is simply lost.
        /// </summary>
        private static void Post(Control control, System.Action action) { try { if (!control.IsDisposed && control.IsHandleCreated) control.BeginInvoke(action); } catch (InvalidOperationException) { } }
    }
}
