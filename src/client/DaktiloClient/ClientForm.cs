/*
 * Shows the support client's window: a status line, a footer line and a button that ends the
 * session. On Load it sets up the file and transport UI, shows any saved device ID and starts a
 * background session. That thread connects to the relay named in config and registers to get a
 * 9-character ID. It then waits for one packet, runs Transport.Bootstrap and the DeviceTrust
 * check, and serves packets until the connection fails. Worker threads touch controls only through
 * OnUi, and EndByUser ends a session by disposing the shared current channel.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZalnoVo.Files;
using ZalnoVo.Performance;

namespace RemoteDaktilo
{
    internal sealed class ClientForm : Form
    {
        private readonly Label status = new Label { Location = new Point(16, 16), Size = new Size(388, 60), Font = new Font("Segoe UI", 12F, FontStyle.Bold), Text = "Sunucuya bağlanılıyor…" };
        private readonly Label footerText = new Label { Location = new Point(16, 144), Size = new Size(388, 44) };
        /// <summary>
        /// These are volatile because they are written and read on different threads; endedByUser
        /// is set on the UI thread and read in Run's finally.
        /// </summary>
        private volatile bool active, endedByUser;
        /// <summary>
        /// Holds the running session's channel, or null; EndByUser disposes it from the UI thread.
        /// </summary>
        private Channel current;

        internal ClientForm()
        {
            Text = "DaktiloClient — ZalnoVo uzaktan destek";
            ClientSize = new Size(420, 200);
            BackColor = Color.FromArgb(18, 26, 23);
            ForeColor = Brand.Text;
            Button end = new Button { Text = "Oturumu sonlandır", Location = new Point(16, 90), Size = new Size(200, 40), FlatStyle = FlatStyle.Flat };
            end.Click += delegate { EndByUser(); };
            Controls.AddRange(new Control[] { status, end, new WhatsAppContact { Location = new Point(340, 86), Size = new Size(64, 48) }, footerText });
            Load += delegate
            {
                FileFeature.BuildUi(this);
                Transport.FormInit(this);
                string saved = DeviceTrust.SavedId();
                if (saved != null) status.Text = "Cihaz ID: " + saved;
                Start(false);
            };
        }

        /// <summary>
        /// Each call runs one session attempt on a new background thread, so the UI thread never
        /// blocks on network calls.
        /// </summary>
        private void Start(bool retry) { new Thread(Run) { IsBackground = true }.Start(); }

        private void Run()
        {
            Channel channel = null;
            string reason = "Bağlantı kapandı.";
            try
            {
                // RelayPort must parse as an int; a parse or connect failure lands in the catch,
                // and its message becomes the status.
                channel = current = new Channel(new TcpClient(ConfigurationManager.AppSettings["RelayHost"], int.Parse(ConfigurationManager.AppSettings["RelayPort"])));
                Register(channel);
                channel.Receive(); // the relay pairs an operator
                Transport.Bootstrap(channel);
                DeviceTrust.Host(channel, this);
                Serve(channel);
            }
            catch (Exception ex) { reason = ex.Message; }
            finally
            {
                // Transport.Close runs before the socket is closed; a failure before the channel
                // existed skips both.
                if (channel != null) { Transport.Close(channel); channel.Dispose(); }
                current = null;
                // A user who ended the session sees that message instead of the error their closed
                // socket caused.
                SetStatus(endedByUser ? "Oturumu sonlandırdınız." : reason);
                OnUi(delegate { Transport.SessionEnded(this, endedByUser); });
            }
        }

        private void Register(Channel channel)
        {
            channel.Send(Encoding.UTF8.GetBytes(DeviceTrust.HostRegistration()));
            string id = Encoding.UTF8.GetString(channel.Receive());
            // Any reply that is not exactly 9 characters is treated as error text: it becomes the
            // exception message and so the shown status.
            if (id.Length != 9) throw new IOException(id);
            DeviceTrust.RememberId(id);
            SetStatus("Cihaz ID: " + id + "\nDestek bağlantısı bekleniyor.");
        }

        /* The session after the trust check: every packet goes through Transport.Dispatch to the bridge. */
        private void Serve(Channel channel)
        {
            SessionBridge bridge = new SessionBridge(channel, this);
            // The loop below ends only by an exception from Receive or Dispatch, for example when
            // the channel is closed; the finally then clears active and tears down the bridge's
            // transport and file state.
            try
            {
                OnUi(delegate { Transport.SessionReady(this); });
                active = true;
                SetStatus("Destek oturumu açık.");
                while (true) Transport.Dispatch(bridge, channel.Receive());
            }
            finally { active = false; Transport.CloseBridge(bridge); Transport.FilesDisconnectedAsync(bridge); }
        }

        private void EndByUser()
        {
            // The flag is set before the channel is disposed, so Run's finally, woken by the
            // failing Receive, already sees it.
            endedByUser = true;
            Transport.SessionEnded(this, true);
            Channel channel = current;
            if (channel != null) channel.Dispose();
        }

        private void SetStatus(string text) { OnUi(delegate { status.Text = text; }); }
        internal void SetFooter(string text) { OnUi(delegate { footerText.Text = text; }); }
        /// <summary>
        /// Updates are queued with BeginInvoke and dropped before the handle exists or after
        /// disposal; InvalidOperationException covers a handle that goes away between the check and
        /// the call.
        /// </summary>
        private void OnUi(MethodInvoker action) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { } }
    }
}
