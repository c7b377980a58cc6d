/*
 * Runs end-to-end tests of the client. StartTests run the whole form against a relay stub and
 * check that the device ID is kept across a reconnect, and that an operator whose key is not
 * pinned is refused. The File, Screen and Usb tests drive a Session as the operator and check the
 * reply packets field by field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteDaktilo;
using Xunit;
using ZalnoVo.Performance;

namespace DaktiloClient.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reads the private status label's text by reflection.
        /// </summary>
        private static string Status(ClientForm form) { return ((Label)typeof(ClientForm).GetField("status", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Text; }

        private static string Await(ClientForm form, string pattern)
        {
            // Polls for up to 20 seconds, pumping messages with DoEvents so that status updates
            // queued by BeginInvoke run on this thread.
            for (DateTime end = DateTime.Now.AddSeconds(20); !Regex.IsMatch(Status(form), pattern) && DateTime.Now < end; Thread.Sleep(50)) Application.DoEvents();
            Assert.Matches(pattern, Status(form));
            // Returns the matched text, for example "Cihaz ID: " with nine digits, so IDs can be
            // compared across reconnects.
            return Regex.Match(Status(form), pattern).Value;
        }

        [Fact]
        public void TheProgramRegistersReconnectsWithTheSameIdAndStaysEndedWhenTheUserEndsIt()
        {
            // Points DeviceTrust at a fresh temp folder; the relay's data file lives there too, so
            // both relay runs use the same file.
            DeviceTrust.TestFolder = Peers.Temp();
            string data = "--port 17402 --data \"" + System.IO.Path.Combine(DeviceTrust.TestFolder, "relay.json") + "\"";
            Process relay = Peers.Stub("relay.py", data);
            try
            {
                using (ClientForm form = new ClientForm())
                {
                    form.Show();
                    string id = Await(form, @"Cihaz ID: \d{9}");
                    // Killing the relay drops the connection, and the status must show the
                    // disconnect before the relay is started again.
                    relay.Kill();
                    Await(form, "Bağlantı kesildi");
                    relay = Peers.Stub("relay.py", data);
                    // The ID shown after reconnecting must equal the first one.
                    Assert.Equal(id, Await(form, @"Cihaz ID: \d{9}"));
                    Peers.Call(form, "EndByUser");
                    Await(form, "Oturumu sonlandırdınız.");
                    // Keeps pumping for about three seconds (60 × 50 ms) to show that nothing
                    // replaces the ended status afterwards.
                    for (int i = 0; i < 60; i++) { Application.DoEvents(); Thread.Sleep(50); }
                    Assert.Equal("Oturumu sonlandırdınız.", Status(form));
                }
            }
            finally { relay.Kill(); DeviceTrust.TestFolder = null; }
        }

        [Fact]
        public void AnOperatorWhoseKeyIsNotPinnedIsRefusedAfterTheSignatureCheck()
        {
            DeviceTrust.TestFolder = Peers.Temp();
            try
            {
                Channel[] pair = Peers.Pair();
                // The admin side runs on another task; Host with a null form must refuse it with
                // this exact message.
                Task.Run(() => DeviceTrust.Admin(pair[1]));
                IOException refused = Assert.Throws<IOException>(() => DeviceTrust.Host(pair[0], null));
                Assert.Equal("Bu ADM bu Client için yetkili değil.", refused.Message);
            }
            finally { DeviceTrust.TestFolder = null; }
        }
    }

    public class FileTests
    {
        /// <summary>
        /// Strings on the wire are an Int32 byte count followed by the UTF-8 bytes.
        /// </summary>
        private static void Path(BinaryWriter writer, string text) { byte[] bytes = Encoding.UTF8.GetBytes(text); writer.Write(bytes.Length); writer.Write(bytes); }
        private static string Text(BinaryReader reader) { return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())); }

        [Fact]
        public void AFolderIsListed()
        {
            string folder = Peers.Temp(), old = Environment.CurrentDirectory;
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "C:\\x"));
            File.WriteAllText(System.IO.Path.Combine(folder, "C:\\x", "a.txt"), "merhaba");
            Environment.CurrentDirectory = folder;
            try
            {
                using (Session session = new Session())
                {
                    // Sends kind 60 with id 3, the path and an Int32 0.
                    session.Send(60, 3, w => { Path(w, "C:\\x"); w.Write(0); });
                    BinaryReader reply = session.Next(61);
                    Assert.Equal(3, reply.ReadInt32());
                    // The reply echoes id 3, then a string and an Int32 are skipped, a false flag
                    // is checked and the entry count must be 1.
                    Text(reply); reply.ReadInt32(); Assert.False(reply.ReadBoolean()); Assert.Equal(1, reply.ReadInt32());
                    // The single entry is a.txt, then a string, false and size 7, the UTF-8 length
                    // of merhaba.
                    Assert.Equal("a.txt", Text(reply)); Text(reply); Assert.False(reply.ReadBoolean()); Assert.Equal(7, reply.ReadInt64());
                }
            }
            finally { Environment.CurrentDirectory = old; }
        }

        [Fact]
        public void FilePacketsPastTheBoundEndInAnError()
        {
            using (Session session = new Session())
            {
                // A kind 62 packet with 4 × 1024 × 1024 = 4194304 payload bytes must be answered
                // by a kind 69 for id 9.
                session.Send(62, 9, w => w.Write(new byte[4 * 1024 * 1024]));
                BinaryReader error = session.Next(69);
                Assert.Equal(9, error.ReadInt32());
                Assert.Contains("yetişemedi", Text(error));
            }
        }
    }

    public class ScreenTests
    {
        [Fact]
        public void ARequestGetsOneFrameAndTheNextWaitsForItsAcknowledgement()
        {
            using (Session session = new Session())
            {
                session.Send(ScreenFlow.Request, 0, null);
                byte[] frame = session.Operator.Receive();
                Assert.Equal(ScreenFlow.Frame, frame[0]);
                // The JPEG starts at byte 17: one kind byte plus four Int32s for the rectangle.
                Transport.SafeImage(new MemoryStream(frame, 17, frame.Length - 17)).Dispose();

                session.Send(ScreenFlow.Request, 0, null);
                // One second with nothing arriving shows that the second request got no frame
                // before the acknowledgement.
                Thread.Sleep(1000);
                Assert.Equal(0, session.Waiting);

                session.Send(ScreenFlow.Ack, 0, null);
                // After the acknowledgement (22), the next request gets a frame again.
                session.Send(ScreenFlow.Request, 0, null);
                session.Next(ScreenFlow.Frame);
            }
        }
    }

    public class UsbTests
    {
        /// <summary>
        /// Skips the id and decodes the rest as text; ReadBytes returns only what remains.
        /// </summary>
        private static string Reply(Session session, byte kind) { BinaryReader reply = session.Next(kind); reply.ReadInt32(); return Encoding.UTF8.GetString(reply.ReadBytes(1 << 16)); }

        [Fact]
        public void DevicesAreListedAndBoundAndAnUnknownBusIsRefused()
        {
            // Putting the stubs folder first on PATH makes the usbipd search find the stub.
            Environment.SetEnvironmentVariable("PATH", Peers.Stubs + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Removes the file that earlier runs of the stub left in the stubs folder.
            File.Delete(System.IO.Path.Combine(Peers.Stubs, "usbipd-shared.txt"));
            using (Session session = new Session())
            {
                session.Send(45, 0, w => w.Write(Encoding.UTF8.GetBytes("1-4")));
                // Binding 1-4 succeeds with no output, so the reply text is empty.
                Assert.Equal("", Reply(session, 46));
                session.Send(43, 0, null);
                // The list (43 answered by 44) must then show bus 1-4 as Shared.
                Assert.Matches(@"1-4 .*\bShared", Reply(session, 44));
                session.Send(45, 0, w => w.Write(Encoding.UTF8.GetBytes("9-9")));
                // Binding bus 9-9 makes the stub exit with 1, and the reply carries the exit
                // message that Run appends.
                Assert.Contains("usbipd 1 çıkış koduyla bitti.", Reply(session, 46));
            }
        }

        [Fact]
        public void AUsbIpConnectionCarriesBytesBothWays()
        {
            // The stub server listens on port 17401 for the link that kind 40 opens.
            Process server = Peers.Stub("usbipd", "server --port 17401");
            try
            {
                using (Session session = new Session())
                {
                    session.Send(40, 7, null);
                    // Five bytes go into link 7 and must come back unchanged as a 41 for the same
                    // id.
                    session.Send(41, 7, w => w.Write(Encoding.ASCII.GetBytes("USBIP")));
                    BinaryReader back = session.Next(41);
                    Assert.Equal(7, back.ReadInt32());
                    // ReadBytes(16) returns only the 5 bytes that are present.
                    Assert.Equal("USBIP", Encoding.ASCII.GetString(back.ReadBytes(16)));
                    session.Send(42, 7, null);
                }
            }
            finally { server.Kill(); }
        }
    }
}
