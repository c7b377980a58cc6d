/*
 * Provides test helpers. Peers joins two Channels over loopback, calls private members by
 * reflection, starts Python stub processes and makes unique temp folders. Session runs a
 * ClientForm's private Serve on one end of a pair, with the test acting as operator on the other
 * end. Tests run one at a time because they change process-wide state, such as the current
 * directory, PATH and DeviceTrust.TestFolder, and they use fixed ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using RemoteDaktilo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaktiloClient.Tests
{
    internal static class Peers
    {
        /// <summary>
        /// Goes four levels up from the test output folder to the stubs directory.
        /// </summary>
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /* Two channels joined over loopback: [0] this client's end, [1] the peer's. */
        internal static Channel[] Pair()
        {
            // Port 0 lets the system pick a free port. The connect completes in the listen backlog
            // before AcceptTcpClient, and stopping the listener leaves both connected sockets
            // open.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            TcpClient near = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient far = listener.AcceptTcpClient(); listener.Stop();
            return new[] { new Channel(near), new Channel(far) };
        }

        internal static object Call(object target, string name, params object[] args)
        {
            // Unwraps TargetInvocationException so the caller sees the invoked method's own
            // exception.
            try { return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        internal static Process Stub(string script, string arguments)
        {
            // The script path is quoted so a stubs path containing spaces still works.
            Process stub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, script) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            stub.StandardOutput.ReadLine(); // it says where it listens once it does
            return stub;
        }

        internal static string Temp()
        {
            string folder = Path.Combine(Path.GetTempPath(), "daktilo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /* A session started behind the trust check: the form's own Serve on one end, the test as the operator on the other. */
    internal sealed class Session : IDisposable
    {
        internal readonly ClientForm Form = new ClientForm();
        internal readonly Channel Operator;

        internal Session()
        {
            Channel[] pair = Peers.Pair();
            Operator = pair[1];
            // Serve ends only by throwing once a channel closes, so the exception is swallowed.
            // The form is never shown, so OnUi drops its status updates.
            new Thread(delegate () { try { Peers.Call(Form, "Serve", pair[0]); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        internal BinaryReader Next(byte kind)
        {
            // Reads one whole packet and checks its kind byte, leaving the reader just past that
            // byte.
            BinaryReader reader = new BinaryReader(new MemoryStream(Operator.Receive()));
            Assert.Equal(kind, reader.ReadByte());
            return reader;
        }

        internal void Send(byte kind, int id, Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Writes the kind byte, then the Int32 id, then whatever write adds; a null write
            // sends only those five bytes.
            writer.Write(kind); writer.Write(id); if (write != null) write(writer);
            Operator.Send(stream.ToArray());
        }

        /* Bytes that have reached the operator's end and are not read yet. */
        internal int Waiting { get { return ((TcpClient)typeof(Channel).GetField("tcp", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Operator)).Available; } }

        /// <summary>
        /// Closing the operator's end makes the form side's Receive fail, which ends Serve.
        /// </summary>
        public void Dispose() { Operator.Dispose(); Form.Dispose(); }
    }
}
