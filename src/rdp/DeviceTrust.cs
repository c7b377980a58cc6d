/*
 * Stores this device's identity files in a per-user folder, encrypted with DPAPI for the current
 * user and written by temp-file replacement. It also runs a challenge-response between host and
 * admin sides. The host sends a random nonce and accepts only a 2048-bit RSA public key that signs
 * it and whose XML hashes to a fixed value. The admin side loads or creates its operator key and
 * answers with the public half and a signature. HostRegistration and RememberId build the
 * registration message and pin the server-assigned ID. All file access runs under one lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace RemoteDaktilo
{
    internal static class DeviceTrust
    {
        private static string Folder
        {
            get
            {
                // When TestFolder is set, it replaces the profile location.
                if (TestFolder != null) return TestFolder;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoVo", "Client");
            }
        }
        internal static string TestFolder;
        private static readonly object gate = new object();
        /// <summary>
        /// The same entropy is required by Protect and Unprotect; changing it makes every stored
        /// file unreadable.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("ZalnoVo.DeviceIdentity.v1");

        /// <summary>
        /// Throws if the file is missing or was protected by another user or with other entropy.
        /// </summary>
        private static byte[] Read(string name) { return ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Folder, name)), entropy, DataProtectionScope.CurrentUser); }
        private static void Write(string name, byte[] data)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, name);
            // The unique temp name keeps two writes to the same file from sharing a temp path.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser));
            // File.Replace swaps the new file over an existing one, and Move handles the first
            // write. The finally block removes the temp file if neither consumed it.
            try { if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        internal static string HostRegistration()
        {
            string material;
            lock (gate)
            {
                string tokenFile = Path.Combine(Folder, "identity.dat");
                // New material is the GUID in "N" form (32 hex characters), a colon, then 64 hex
                // characters from 32 random bytes.
                if (File.Exists(tokenFile)) material = Encoding.ASCII.GetString(Read("identity.dat"));
                else { material = Guid.NewGuid().ToString("N") + ":" + Hex(Random(32)); Write("identity.dat", Encoding.ASCII.GetBytes(material)); }
                string[] parts = material.Split(':');
                // Malformed content throws instead of being regenerated, so an existing identity
                // file is never overwritten here.
                if (parts.Length != 2 || parts[0].Length != 32 || parts[1].Length != 64) throw new IOException("Cihaz kimliği okunamadı; kimlik dosyası korunarak onarılmalı.");
                // Yields {"op":"host","device":"<32 chars>","token":"<64 chars>","version":3}.
                return "{\"op\":\"host\",\"device\":\"" + parts[0] + "\",\"token\":\"" + parts[1] + "\",\"version\":3}";
            }
        }
        internal static void RememberId(string id)
        {
            if (id.Length != 9) throw new IOException("Geçersiz cihaz kimliği.");
            lock (gate)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(id);
                string path = Path.Combine(Folder, "id.dat");
                // The first stored ID is pinned; a different ID is refused, and the same ID is
                // rewritten unchanged.
                if (File.Exists(path) && Encoding.ASCII.GetString(Read("id.dat")) != id) throw new IOException("Sunucu farklı bir cihaz ID'si döndürdü. Kimlik kaydı incelenmeli.");
                Write("id.dat", bytes);
            }
        }
        /// <summary>
        /// Returns null when no ID has been stored.
        /// </summary>
        internal static string SavedId() { lock (gate) return File.Exists(Path.Combine(Folder, "id.dat")) ? Encoding.ASCII.GetString(Read("id.dat")) : null; }

        private static byte[] Read(Channel wire)
        {
            byte[] reply;
            // Discards replies that are exactly the single byte 5 and returns the first other
            // message.
            do reply = wire.Receive(); while (reply.Length == 1 && reply[0] == 5);
            return reply;
        }
        /// <summary>
        /// Uppercase with no separators; for example, {0xAB, 0x01} becomes "AB01".
        /// </summary>
        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
        private static byte[] Random(int n) { byte[] b = new byte[n]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b); return b; }
        /// <summary>
        /// Returns false when the key size is not 2048 bits, when the signature fails, or when a
        /// CryptographicException occurs. PersistKeyInCsp = false keeps the imported key out of the
        /// key container.
        /// </summary>
        internal static bool Verify(string xml, byte[] nonce, byte[] signature)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                { rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml); if (rsa.KeySize != 2048) return false; return rsa.VerifyData(nonce, "SHA256", signature); }
            }
            catch (CryptographicException) { return false; }
        }
        internal static void Host(Channel wire, Form owner)
        {
            byte[] nonce = Random(32);
            // Sends type 10 carrying the nonce and an empty second field, then expects type 11
            // carrying key XML and signature.
            wire.Send(Packet(10, nonce, null));
            byte[] bytes = Read(wire); string xml; byte[] sig;
            Parse(bytes, 11, out xml, out sig);
            if (!Verify(xml, nonce, sig)) throw new IOException("ADM kimliği doğrulanamadı.");
            string actual;
            // The hash covers the exact UTF-8 bytes of the XML, so any change to the key text,
            // including formatting, fails the match.
            using (SHA256 sha = SHA256.Create()) actual = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(xml)));
            if (actual != "138CEB1CB0E661AA23E7E2DD379D2E07651A10EF3DAB2461B7245DB97182B5D4") throw new IOException("Bu ADM bu Client için yetkili değil.");
        }
        internal static void Admin(Channel wire)
        {
            byte[] hello = Read(wire);
            // The expected layout mirrors Packet(10, nonce, null): 1 type byte, a length of 32, 32
            // nonce bytes and a length of 0, which gives 41 bytes.
            if (hello.Length != 41 || hello[0] != 10 || BitConverter.ToInt32(hello, 1) != 32 || BitConverter.ToInt32(hello, 37) != 0) throw new IOException("Cihaz kimlik doğrulama isteği geçersiz.");
            byte[] nonce = new byte[32]; Buffer.BlockCopy(hello, 5, nonce, 0, 32);
            // A fresh 2048-bit key is generated but replaced by the saved key if one exists.
            // Otherwise the fresh key, including its private parameters, is saved so later runs
            // sign with the same key.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                lock (gate)
                {
                    string path = Path.Combine(Folder, "operator-key.dat");
                    if (File.Exists(path)) rsa.FromXmlString(Encoding.UTF8.GetString(Read("operator-key.dat")));
                    else Write("operator-key.dat", Encoding.UTF8.GetBytes(rsa.ToXmlString(true)));
                }
                // Only the public XML is sent, together with a SHA256 signature over the nonce.
                wire.Send(Packet(11, Encoding.UTF8.GetBytes(rsa.ToXmlString(false)), rsa.SignData(nonce, "SHA256")));
            }
        }
        /// <summary>
        /// Layout is a type byte, an Int32 length, the first bytes, an Int32 length and the second
        /// bytes; a null second becomes zero-length.
        /// </summary>
        private static byte[] Packet(byte type, byte[] first, byte[] second)
        {
            second = second ?? new byte[0];
            using (MemoryStream s = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(s))
            { w.Write(type); w.Write(first.Length); w.Write(first); w.Write(second.Length); w.Write(second); return s.ToArray(); }
        }
        private static void Parse(byte[] bytes, byte kind, out string text, out byte[] signature)
        {
            using (MemoryStream s = new MemoryStream(bytes)) using (BinaryReader r = new BinaryReader(s))
            {
                if (r.ReadByte() != kind) throw new IOException("ADM yanıtı geçersiz.");
                // The key must be 1 to 2048 bytes, with room left for it and the following length
                // prefix.
                int n = r.ReadInt32(); if (n < 1 || n > 2048 || s.Length - s.Position < n + 4) throw new IOException("ADM anahtarı geçersiz.");
                text = Encoding.UTF8.GetString(r.ReadBytes(n)); n = r.ReadInt32();
                // The signature must be exactly 256 bytes and end the packet, so trailing bytes
                // are rejected.
                if (n != 256 || s.Length - s.Position != n) throw new IOException("ADM imzası geçersiz.");
                signature = r.ReadBytes(n);
            }
        }
    }
}
