/*
 * Handles packets for one session on the client side. HandleRaw passes kinds 60 to 69 to
 * FileFeature. It handles kinds 40 to 42 itself as tunnelled TCP links to a local USB/IP server,
 * keyed by an Int32 id in bytes 1 to 4, with data from byte 5. One Pump thread per link relays
 * that link's incoming bytes back over the channel. Find and Run locate and execute the usbipd
 * tool and return its combined output as text.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZalnoVo.Files;

namespace RemoteDaktilo
{
    /* The object a session hands to Transport.Dispatch; Transport, FileFeature and UsbFlow reach its fields and methods by name. */
    internal sealed class SessionBridge
    {
        private readonly Channel channel;
        private readonly bool host = true;
        private readonly ClientForm form;
        /// <summary>
        /// Holds open links by operator-chosen id; the dispatch thread and the Pump threads share
        /// it, hence the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<int, TcpClient> links = new ConcurrentDictionary<int, TcpClient>();

        internal SessionBridge(Channel channel, ClientForm form) { this.channel = channel; this.form = form; }

        private bool HandleRaw(byte[] packet)
        {
            if (packet[0] >= 60 && packet[0] <= 69) return FileFeature.Intercept(this, packet);
            if (packet[0] < 40 || packet[0] > 42) return false;
            // The id is read with BitConverter in the machine's byte order, the same order Send
            // writes it in.
            int id = BitConverter.ToInt32(packet, 1);
            TcpClient link;
            if (packet[0] == 40)
            {
                // Each kind 40 opens a loopback connection to the UsbIpPort setting and starts one
                // pump thread for it.
                link = new TcpClient("127.0.0.1", int.Parse(ConfigurationManager.AppSettings["UsbIpPort"]));
                links[id] = link;
                new Thread(delegate () { Pump(id, link); }) { IsBackground = true }.Start();
            }
            else if (packet[0] == 41 && links.TryGetValue(id, out link)) link.GetStream().Write(packet, 5, packet.Length - 5);
            else if (packet[0] == 42) CloseLink(id);
            // A 41 for an unknown id and a 42 for an already closed one are still consumed and
            // ignored.
            return true;
        }

        /* What the local USB/IP server sends goes back as 41 packets, and its end as 42. */
        private void Pump(int id, TcpClient link)
        {
            try
            {
                byte[] buffer = new byte[65536];
                for (int n; (n = link.GetStream().Read(buffer, 0, buffer.Length)) > 0;)
                {
                    // The data is copied out because the next Read reuses buffer.
                    byte[] data = new byte[n]; Buffer.BlockCopy(buffer, 0, data, 0, n);
                    Send(41, id, data);
                }
            }
            catch (Exception) { }
            // The end is reported only if the map still holds this very link. Example: the
            // operator sends 42 for id 7, CloseLink removes and closes the link, Read fails,
            // TryGetValue finds nothing, and no 42 is echoed back.
            try { TcpClient open; if (links.TryGetValue(id, out open) && open == link) { CloseLink(id); Send(42, id, new byte[0]); } } catch (Exception) { }
        }

        private void CloseLink(int id) { TcpClient link; if (links.TryRemove(id, out link)) link.Close(); }
        private void Say(string text) { form.SetFooter(text); }
        private void Send(byte kind, int id, byte[] payload)
        {
            byte[] packet = new byte[5 + payload.Length];
            // Layout: byte 0 is the kind, bytes 1 to 4 the id, then the payload; an empty payload
            // gives a 5-byte packet, as the 42 does.
            packet[0] = kind; Buffer.BlockCopy(BitConverter.GetBytes(id), 0, packet, 1, 4); Buffer.BlockCopy(payload, 0, packet, 5, payload.Length);
            channel.Send(packet);
        }

        /* The usbipd tool: the UsbipdPath setting, else (searchPath) the first on PATH; null when absent. */
        private string Find(bool searchPath)
        {
            string tool = ConfigurationManager.AppSettings["UsbipdPath"];
            // A configured path that does not exist gives null without falling back to PATH.
            if (!string.IsNullOrEmpty(tool)) return File.Exists(tool) ? tool : null;
            if (searchPath)
                foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                    foreach (string name in new[] { "usbipd.exe", "usbipd" })
                        if (folder.Length > 0 && File.Exists(Path.Combine(folder, name))) return Path.Combine(folder, name);
            return null;
        }

        /* Elevation is left to how the client was started: usbipd bind needs an administrator on Windows. */
        private string Run(string tool, string arguments, bool elevated)
        {
            ProcessStartInfo start = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child process.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                // The result is stdout then stderr; a non-zero exit appends the tool's file name
                // and exit code, so usbipd exiting with 1 adds "usbipd 1 çıkış koduyla bitti."
                return process.ExitCode == 0 ? output : output + Path.GetFileName(tool) + " " + process.ExitCode + " çıkış koduyla bitti.";
            }
        }
    }
}
