/*
 * Wraps one TCP connection with length-prefixed framing. Outgoing packets are handed to
 * Transport.Send; SendRaw writes one frame under a lock, and Receive blocks until a whole frame
 * has arrived.
 */
using System;
using System.IO;
using System.Net.Sockets;
using ZalnoVo.Performance;

namespace RemoteDaktilo
{
    /* One framed TCP connection: each frame is a 4-byte little-endian length and that many bytes. */
    internal sealed class Channel : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly object writeGate = new object();

        internal Channel(TcpClient client) { tcp = client; stream = client.GetStream(); }

        private void SendRaw(byte[] bytes)
        {
            // The lock keeps each length and its body together when several threads send at once.
            lock (writeGate) { stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4); stream.Write(bytes, 0, bytes.Length); }
        }
        public void Send(byte[] packet) { Transport.Send(this, packet); }
        public byte[] Receive()
        {
            // The length is read with BitConverter in machine byte order; a length of zero gives
            // an empty packet.
            int length = BitConverter.ToInt32(ReadExactly(4), 0);
            if (length < 0) throw new IOException("Geçersiz paket boyutu.");
            return ReadExactly(length);
        }
        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            // Read may return fewer bytes than asked for, so this loops; a result of 0 means the
            // peer closed.
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(data, done, count - done)) <= 0) throw new EndOfStreamException("Bağlantı karşı taraftan kapatıldı.");
            return data;
        }
        /// <summary>
        /// Closing the client also makes a Receive blocked on another thread fail, which is how
        /// sessions are ended from outside.
        /// </summary>
        public void Dispose() { tcp.Close(); }
    }
}
