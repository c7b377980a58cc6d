/*
 * Runs a file transfer and remote folder listing protocol over a packet channel that the caller
 * supplies. Only one transfer is active at a time. Each packet is a type byte from 60 to 69, a
 * positive int32 transfer id and a payload. Incoming packets enter through Handle, which
 * dispatches by type and by whether this side is the host. SendFile streams 16 KiB chunks on a
 * background thread, keeps the unacknowledged bytes within a credit window, and ends with a
 * SHA-256 digest that the receiver checks before moving its temp file into place. The gate lock
 * guards the current transfer and each Transfer's Sync lock guards its phase, stream and flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalnoVo.Files {
    /// <summary>
    /// Holds at most one transfer in current. Busy, Cancel, RequestAbort and Dispose all act on
    /// that transfer, and a watchdog cancels it once it has been idle too long.
    /// </summary>
    public sealed class FileSession : IDisposable {
        /// <summary>
        /// Committed, Cancelled and Failed are terminal. MarkStopped refuses to move a transfer out
        /// of any of them, so a stop is reported only once.
        /// </summary>
        private enum TransferPhase { Opening, Receiving, Sending, Committing, Committed, Cancelled, Failed }

        /// <summary>
        /// State shared by Handle on the channel thread and SendFile on its own thread. Done counts
        /// bytes written or sent, Acked holds the receiver's cumulative count, and Sequence is the
        /// next chunk number expected or sent.
        /// </summary>
        private sealed class Transfer : IDisposable {
            public int Id, Sequence;
            public long Length, Done, Acked;
            public bool Receiver, Overwrite, Success, EndSent, TempOwned, Disposed;
            public volatile bool Cancelled;
            public string Target, Temp, Error, CleanupError;
            public FileStream Stream;
            public SHA256 Hash;
            public TransferPhase Phase;
            public readonly object Sync = new object();
            /// <summary>
            /// Ticks of the last activity, read and written through Interlocked so the watchdog
            /// thread sees a whole 64-bit value.
            /// </summary>
            public long Activity = DateTime.UtcNow.Ticks;
            /// <summary>
            /// Credit is signalled when an acknowledgement opens the window, Ready when the
            /// receiver accepts an upload, and Finished when it confirms the commit. MarkStopped
            /// and Dispose also set all three, so a waiting sender wakes and rechecks its state.
            /// </summary>
            public readonly AutoResetEvent Credit = new AutoResetEvent(false);
            public readonly ManualResetEvent Ready = new ManualResetEvent(false);
            public readonly ManualResetEvent Finished = new ManualResetEvent(false);

            /// <summary>
            /// Idempotent under Sync. Closes the stream and hash and deletes an owned temp file
            /// unless the transfer committed. A cleanup failure is recorded in CleanupError for
            /// Release to report.
            /// </summary>
            public void Dispose() {
                lock (Sync) {
                    if (Disposed) return;
                    try { if (Stream != null) Stream.Dispose(); } catch (Exception e) { CleanupError = e.Message; }
                    Stream = null;
                    try { if (Hash != null) Hash.Dispose(); } catch { }
                    Hash = null;
                    if (Phase != TransferPhase.Committed && TempOwned && Temp != null) {
                        // Temp and ownership are cleared only after a successful delete, so the
                        // warning message can still name the file.
                        try { File.Delete(Temp); Temp = null; TempOwned = false; } catch (Exception e) {
                            CleanupError = "Geçici dosya temizlenemedi: " + Temp + " (" + e.Message + ")";
                        }
                    }
                    // Setting the events before disposing them releases any thread still blocked
                    // in WaitOne.
                    Ready.Set(); Finished.Set(); Credit.Set();
                    Ready.Dispose(); Finished.Dispose(); Credit.Dispose();
                    Disposed = true;
                }
            }
        }

        /// <summary>
        /// A chunk is 16 KiB and a listing page holds 200 entries.
        /// </summary>
        private const int Chunk               = 16 * 1024;
        private const int PageSize            = 200;
        /// <summary>
        /// At most 32 chunks (512 KiB) may be sent but not yet acknowledged before the sender
        /// blocks.
        /// </summary>
        private const long CreditWindow       = 32L * Chunk;
        /// <summary>
        /// A 1 TiB upper bound on file length, checked on both sides.
        /// </summary>
        private const long MaxFile            = 1024L * 1024L * 1024L * 1024L;
        private readonly object gate          = new object();
        private readonly Action<byte[]> send;
        private readonly bool host;
        private Transfer current;
        private int serial, latestListId;
        /// <summary>
        /// Once abortRequested is set, Send throws and Handle swallows every file packet. Dispose
        /// sets closed once.
        /// </summary>
        private volatile bool closed, abortRequested;
        private bool listRunning;
        private readonly Timer watchdog;

        public event Action<string> Status;
        public event Action<long, long> Progress;
        public event Action<string, int, bool, List<Entry>> Listed;

        public FileSession(bool receiverHost, Action<byte[]> sender) {
            host = receiverHost;
            send = sender;
            // Every 10 seconds this cancels the current transfer if its Activity is more than 90
            // seconds old. Cancel then runs on the timer thread.
            watchdog = new Timer(delegate {
                Transfer timedOut;
                lock (gate) { timedOut = current; }
                if (timedOut != null && (DateTime.UtcNow - new DateTime(Interlocked.Read(ref timedOut.Activity), DateTimeKind.Utc)).TotalSeconds > 90) {
                    Say("Aktarım durdu: 90 saniyedir dosya verisi alınmadı.");
                    Cancel();
                }
            }, null, 10000, 10000);
        }

        /// <summary>
        /// Reports false once an abort is requested, even while a transfer is still being torn
        /// down.
        /// </summary>
        public bool Busy { get { lock (gate) { return current != null && !abortRequested; } } }

        /// <summary>
        /// Writes an int32 byte count followed by the UTF-8 bytes. A null string is written as
        /// empty, and more than 4096 bytes throws, matching the reader's limit.
        /// </summary>
        private static void Str(BinaryWriter w, string s) {
            byte[] b = Encoding.UTF8.GetBytes(s ?? ""); if (b.Length > 4096) throw new IOException("Yol veya metin çok uzun.");
            w.Write(b.Length); w.Write(b);
        }
        /// <summary>
        /// Rejects negative or over-4096 lengths and truncated data. The strict UTF8Encoding throws
        /// on invalid byte sequences instead of substituting characters.
        /// </summary>
        private static string Str(BinaryReader r) {
            int n = r.ReadInt32(); if (n < 0 || n > 4096) throw new IOException("Geçersiz metin boyutu.");
            byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException();
            return new UTF8Encoding(false, true).GetString(b);
        }
        /// <summary>
        /// The write callback runs before ToArray, so the payload is copied into the packet.
        /// SendFile relies on this to reuse its chunk buffer.
        /// </summary>
        private static byte[] Packet(byte type, int id, Action<BinaryWriter> write) {
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m, Encoding.UTF8)) {
                w.Write(type); w.Write(id); if (write != null) write(w); w.Flush(); return m.ToArray();
            }
        }
        /// <summary>
        /// Refuses to send once the session is closed or aborting. Callers that must not fail wrap
        /// the call in a try.
        /// </summary>
        private void Send(byte type, int id, Action<BinaryWriter> write) {
            if (closed || abortRequested) throw new IOException("Dosya oturumu kapalı.");
            send(Packet(type, id, write));
        }
        /// <summary>
        /// Each handler is called separately and its exceptions are discarded, so one failing
        /// subscriber neither skips the rest nor breaks the protocol thread. Tick follows the same
        /// pattern.
        /// </summary>
        private void Say(string text) { Action<string> s = Status; if (s != null) foreach (Action<string> h in s.GetInvocationList()) try { h(text); } catch (Exception) { } }
        private void Tick(long a, long b) { Action<long, long> p = Progress; if (p != null) foreach (Action<long, long> h in p.GetInvocationList()) try { h(a, b); } catch (Exception) { } }
        /// <summary>
        /// Background threads do not keep the process alive after the foreground threads end.
        /// </summary>
        private static void Start(Action action) { new Thread(delegate() { action(); }) { IsBackground = true }.Start(); }
        /// <summary>
        /// Produces uppercase hex with no separators: bytes 0x0A 0xFF become "0AFF". The receiver
        /// compares case-insensitively.
        /// </summary>
        private static string HashText(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

        /// <summary>
        /// Normalizes a path to an absolute local drive path, or throws IOException. For example,
        /// "c:/data/../x.txt" becomes "c:\data\..\x.txt" and then "c:\x.txt" after GetFullPath.
        /// </summary>
        public static string LocalPath(string path) {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 2048 || path.IndexOf('\0') >= 0) throw new IOException("Geçersiz dosya yolu.");
            path = path.Replace('/', '\\');
            // Requires a drive-letter root such as "D:\", which excludes UNC and relative paths.
            // Any colon after the drive prefix is refused.
            if (!Regex.IsMatch(path, @"^[A-Za-z]:\\") || path.Substring(2).Contains(":")) throw new IOException("Yalnızca yerel Windows sürücü yolları destekleniyor.");
            foreach (char c in Path.GetInvalidPathChars()) if (path.IndexOf(c) >= 0) throw new IOException("Geçersiz yol karakteri.");
            if (path.Contains("*") || path.Contains("?")) throw new IOException("Joker karakter desteklenmiyor.");
            string full = Path.GetFullPath(path), rest = full.Substring(3);
            // Checks each segment after the three-character root. A segment ending in a space or
            // dot is rejected, as is a reserved device name with or without an extension, such as
            // "nul.txt".
            foreach (string part in rest.Split('\\')) if (part.Length > 0 && (part != part.TrimEnd(new char[]{' ','.'}) || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase))) throw new IOException("Aygıt adı dosya yolu olarak kullanılamaz.");
            return full;
        }

        /// <summary>
        /// Accepts only a single name component. Separators fail the GetFileName comparison, and
        /// ".", "..", trailing spaces or dots and reserved device names are refused.
        /// </summary>
        private static string Name(string name) {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name != Path.GetFileName(name) || name != name.TrimEnd(new char[]{' ','.'}) || Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase)) throw new IOException("Geçersiz dosya adı.");
            return name;
        }

        /// <summary>
        /// Enforces one transfer per session: while current is set, a second start throws.
        /// </summary>
        private void Begin(Transfer t) { lock (gate) { if (closed || abortRequested) throw new IOException("Oturum kapalı."); if (current != null) throw new IOException("Önce mevcut dosya aktarımını tamamlayın veya iptal edin."); current = t; } }
        private Transfer Find(int id) { lock (gate) return current != null && current.Id == id ? current : null; }
        /// <summary>
        /// Disposes first, then clears current only if it still points to this transfer, then
        /// reports any cleanup warning.
        /// </summary>
        private void Release(Transfer t) { t.Dispose(); lock (gate) { if (ReferenceEquals(current, t)) current = null; } if (t.CleanupError != null) Say("Uyarı: " + t.CleanupError); }
        /// <summary>
        /// Returns true only for the caller that moves a live transfer into Cancelled or Failed.
        /// Callers use the result to decide who releases, notifies and reports. Cancelled is set
        /// for failures too, but CheckSender tests Failed first, so the error message still
        /// surfaces.
        /// </summary>
        private bool MarkStopped(Transfer t, string error, bool failed) {
            lock (t.Sync) {
                if (t.Disposed || t.Phase == TransferPhase.Committed || t.Phase == TransferPhase.Failed || t.Phase == TransferPhase.Cancelled) return false;
                t.Error = error; t.Cancelled = true;
                t.Phase = failed ? TransferPhase.Failed : TransferPhase.Cancelled;
                t.Ready.Set(); t.Finished.Set(); t.Credit.Set();
                return true;
            }
        }
        /// <summary>
        /// The sending thread calls this between steps. A recorded failure becomes an IOException
        /// carrying its message; a cancel or disposal becomes OperationCanceledException.
        /// </summary>
        private static void CheckSender(Transfer t) {
            lock (t.Sync) {
                if (t.Phase == TransferPhase.Failed) throw new IOException(t.Error ?? "Aktarım başarısız.");
                if (t.Cancelled || t.Disposed) throw new OperationCanceledException();
            }
        }
        /// <summary>
        /// Sends a best-effort error packet (type 69) with the message cut to 500 characters.
        /// Nothing is sent for an id of 0 or below, and send failures are ignored.
        /// </summary>
        private void Error(int id, string message) { if (id <= 0) return; try { Send(69, id, delegate(BinaryWriter w) { Str(w, message.Length > 500 ? message.Substring(0, 500) : message); }); } catch { } }

        /// <summary>
        /// Host side of a listing request. Only one listing runs at a time; an overlapping request
        /// gets an error reply rather than waiting.
        /// </summary>
        private void ListHost(int id, string path, int page) {
            bool busy; lock (gate) { busy = listRunning; if (!busy) listRunning = true; }
            if (busy) { Error(id, "Önceki klasör isteği sürüyor."); return; }
            Start(delegate() {
                try {
                    // Bounding the page keeps page * 200 within int: the largest skip is
                    // 200,000,000.
                    if (page < 0 || page > 1000000) throw new IOException("Geçersiz sayfa.");
                    List<Entry> entries = new List<Entry>(); bool more = false;
                    // The "@drives" path lists every drive root as a directory, without paging.
                    if (path == "@drives") foreach (DriveInfo d in DriveInfo.GetDrives()) entries.Add(new Entry{Name=d.Name, Path=d.Name, Directory=true});
                    else {
                        // An empty path falls back to the user's Downloads folder, or to the
                        // profile folder if Downloads does not exist.
                        if (string.IsNullOrWhiteSpace(path)) { path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); if (!Directory.Exists(path)) path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
                        path = LocalPath(path); int skip = checked(page * PageSize), n = 0;
                        foreach (string item in Directory.EnumerateFileSystemEntries(path)) {
                            // Entries are counted before the skip test, so page 2 starts at index
                            // 400. Entries that later fail to read still keep their position.
                            if (n++ < skip) continue;
                            // Finding a 201st entry means another page exists, and enumeration
                            // stops there.
                            if (entries.Count >= PageSize) { more = true; break; }
                            // Entries whose attributes or size cannot be read are left out
                            // silently.
                            try { FileAttributes a = File.GetAttributes(item); bool dir = (a & FileAttributes.Directory) != 0; entries.Add(new Entry{Name=Path.GetFileName(item),Path=item,Directory=dir,Bytes=dir?0:new FileInfo(item).Length}); } catch (UnauthorizedAccessException) { } catch (IOException) { }
                        }
                    }
                    // Reply 61 carries the resolved path, so an empty request comes back naming
                    // the folder that was actually listed.
                    Send(61, id, delegate(BinaryWriter w) { Str(w,path); w.Write(page); w.Write(more); w.Write(entries.Count); foreach (Entry entry in entries) { Str(w,entry.Name); Str(w,entry.Path); w.Write(entry.Directory); w.Write(entry.Bytes); } });
                } catch (Exception e) { Error(id, e.Message); } finally { lock(gate) listRunning=false; }
            });
        }

        /// <summary>
        /// Sending side for both directions. An upload sends header 62 and waits for the ready
        /// reply; a download (the host answering 66) sends header 67 and starts at once. The
        /// transfer is always released at the end, and the peer is told why it stopped.
        /// </summary>
        private void SendFile(Transfer t, string source, bool upload, string folder, bool overwrite) {
            try {
                lock (t.Sync) { if (t.Cancelled) throw new OperationCanceledException(); t.Phase = TransferPhase.Sending; }
                using (FileStream input = new FileStream(LocalPath(source), FileMode.Open, FileAccess.Read, FileShare.Read, Chunk, FileOptions.SequentialScan))
                using (SHA256 hash = SHA256.Create()) {
                    t.Length = input.Length;
                    if (t.Length < 0 || t.Length > MaxFile) throw new IOException("Dosya boyutu desteklenen sınırın dışında.");
                    if (upload) {
                        Send(62, t.Id, delegate(BinaryWriter w) { Str(w, folder); Str(w, Name(Path.GetFileName(source))); w.Write(t.Length); w.Write(overwrite); });
                        // MarkStopped also sets Ready, so the CheckSender calls after the wait
                        // tell a real acceptance apart from an error or cancel.
                        if (!t.Ready.WaitOne(30000)) throw new IOException("Client dosya isteğine yanıt vermedi.");
                        CheckSender(t);
                    } else Send(67, t.Id, delegate(BinaryWriter w) { Str(w, Name(Path.GetFileName(source))); w.Write(t.Length); });
                    CheckSender(t);
                    Say("Gönderiliyor: " + Path.GetFileName(source));
                    byte[] data = new byte[Chunk];
                    while (t.Done < t.Length) {
                        CheckSender(t);
                        // Blocks while 512 KiB or more is unacknowledged, polling every 200 ms so
                        // that cancels and aborts are seen without a Credit signal. With Done at
                        // 524288 and Acked at 0 the sender waits; an ack of 16384 leaves room for
                        // one more chunk.
                        while (t.Done - Interlocked.Read(ref t.Acked) >= CreditWindow) { CheckSender(t); if (closed || abortRequested) throw new OperationCanceledException(); t.Credit.WaitOne(200); }
                        CheckSender(t); if (closed) throw new OperationCanceledException();
                        // A short or zero read before Length bytes means the source ended early,
                        // which fails the transfer.
                        int n = input.Read(data, 0, (int)Math.Min(Chunk, t.Length - t.Done)); if (n <= 0) throw new EndOfStreamException("Kaynak dosya tamamlanamadı.");
                        hash.TransformBlock(data, 0, n, null, 0); int sequence = t.Sequence++;
                        // The receiver rejects any chunk whose sequence is not the next one it
                        // expects.
                        Send(63, t.Id, delegate(BinaryWriter w) { w.Write(sequence); w.Write(n); w.Write(data, 0, n); });
                        t.Done += n; Interlocked.Exchange(ref t.Activity, DateTime.UtcNow.Ticks); Tick(t.Done, t.Length);
                    }
                    hash.TransformFinalBlock(new byte[0], 0, 0); CheckSender(t); string digest = HashText(hash.Hash);
                    // EndSent is set under Sync after a final check. From here on, a cancel or a
                    // lost confirmation leaves the outcome uncertain, because the receiver may
                    // already have committed.
                    lock (t.Sync) { CheckSender(t); t.EndSent = true; }
                    Send(64, t.Id, delegate(BinaryWriter w) { Str(w, digest); });
                    // Finished is set either by the commit confirmation (65 with byte 2) or by a
                    // stop; Success tells the two apart.
                    if (!t.Finished.WaitOne(30000)) throw new IOException("Tamamlanma onayı alınamadı.");
                    lock (t.Sync) {
                        if (!t.Success) {
                            if (t.Phase == TransferPhase.Failed) throw new IOException(t.Error ?? "Aktarım başarısız.");
                            throw new OperationCanceledException();
                        }
                    }
                    Say("Tamamlandı: " + Path.GetFileName(source));
                }
            } catch (OperationCanceledException) {
                // If EndSent is set but Success is not, the peer may have saved the file, so the
                // message warns instead of reporting a plain cancel. A cancel packet is still sent
                // and its failure ignored.
                bool ambiguous; lock (t.Sync) ambiguous = t.EndSent && !t.Success;
                Say(ambiguous ? "Sonuç belirsiz: dosya karşı tarafta kaydedilmiş olabilir; yeniden göndermeden hedefi kontrol edin." : "Aktarım iptal edildi.");
                try { Send(68, t.Id, null); } catch { }
            } catch (Exception e) {
                // After EndSent, a null Error means no failure was recorded, as happens when the
                // confirmation wait times out. Only a definite failure is sent back as an error
                // packet.
                bool ambiguous; lock (t.Sync) ambiguous = t.EndSent && !t.Success && t.Error == null;
                if (ambiguous) Say("Sonuç belirsiz: tamamlanma onayı alınamadı; dosya karşı tarafta kaydedilmiş olabilir. Hedefi kontrol edin.");
                else { Say("Hata: " + e.Message); Error(t.Id, e.Message); }
            } finally { Release(t); }
        }

        /// <summary>
        /// Prepares the receiving side once the length is known. It resolves the target, checks
        /// that the folder exists and the overwrite rule holds, then creates the temp file. Holding
        /// Sync keeps a concurrent cancel from interleaving with setup.
        /// </summary>
        private void OpenReceiver(Transfer t, long length) {
            lock (t.Sync) {
                if (t.Disposed || t.Cancelled) throw new OperationCanceledException();
                if (length < 0 || length > MaxFile) throw new IOException("Geçersiz dosya boyutu.");
                t.Length = length; t.Target = LocalPath(t.Target);
                string folder = Path.GetDirectoryName(t.Target); if (!Directory.Exists(folder)) throw new IOException("Hedef klasör bulunamadı.");
                if (File.Exists(t.Target) && !t.Overwrite) throw new IOException("Hedefte aynı adlı dosya var. Üzerine yazma onayı gerekir.");
                // The temp name is random and created with CreateNew, so an existing file is never
                // reused. Placing it in the target folder keeps the later File.Move or
                // File.Replace on one volume.
                string temp = Path.Combine(folder, ".Daktilo-" + Guid.NewGuid().ToString("N") + ".part");
                FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, Chunk, FileOptions.SequentialScan);
                t.Stream = stream; t.Temp = temp; t.TempOwned = true; t.Hash = SHA256.Create(); t.Phase = TransferPhase.Receiving;
            }
            Say("Alınıyor: " + Path.GetFileName(t.Target)); Tick(0, length);
        }

        /// <summary>
        /// Returns false only when the first byte is outside 60 to 69; any file packet, valid or
        /// not, is consumed. Failures become error packets and status messages rather than
        /// exceptions.
        /// </summary>
        public bool Handle(byte[] bytes) {
            if (bytes == null || bytes.Length == 0 || bytes[0] < 60 || bytes[0] > 69) return false;
            int id = 0; if (abortRequested) return true;
            try {
                // The 5-byte minimum covers the type byte and the int32 id; anything over 2 MiB is
                // refused before parsing.
                if (bytes.Length < 5 || bytes.Length > 2 * 1024 * 1024) throw new IOException("Geçersiz dosya paketi.");
                using (MemoryStream m = new MemoryStream(bytes))
                using (BinaryReader r = new BinaryReader(m, Encoding.UTF8)) {
                    byte type = r.ReadByte(); id = r.ReadInt32();
                    if (id <= 0) throw new IOException("Geçersiz aktarım kimliği.");
                    // The host serves 60, 62 and 66, and the other side serves 61 and 67. In the
                    // wrong role these types fall through to the transfer lookup below.
                    if (type == 60 && host) { string path = Str(r); int page = r.ReadInt32(); ListHost(id, path, page); return true; }
                    if (type == 61 && !host) {
                        // A listing reply whose id differs from latestListId is dropped, so only
                        // the matching request reaches Listed.
                        if (id != latestListId) return true;
                        string path = Str(r); int page = r.ReadInt32(); bool more = r.ReadBoolean(); int count = r.ReadInt32(); if (count < 0 || count > PageSize+32) throw new IOException("Geçersiz liste boyutu."); List<Entry> entries = new List<Entry>();
                        for (int i = 0; i < count; i++) entries.Add(new Entry{Name=Str(r), Path=Str(r), Directory=r.ReadBoolean(), Bytes=r.ReadInt64()});
                        Action<string,int,bool,List<Entry>> d = Listed; if (d != null) d(path,page,more,entries); return true;
                    }
                    if (type == 62 && host) {
                        // The folder and name are validated before any transfer is registered.
                        string folder = LocalPath(Str(r)), name = Name(Str(r)); long length = r.ReadInt64(); bool overwrite = r.ReadBoolean();
                        Transfer t = new Transfer{Id=id,Receiver=true,Target=Path.Combine(folder,name),Overwrite=overwrite}; Begin(t);
                        // If setup fails, the transfer is marked failed and released before
                        // rethrowing. The outer handler then finds no transfer for this id and
                        // sends the error to the peer.
                        try { OpenReceiver(t,length); Send(65,id,delegate(BinaryWriter w){w.Write((byte)1);}); } catch { MarkStopped(t,"Dosya alımı başlatılamadı.",true); Release(t); throw; }
                        return true;
                    }
                    if (type == 66 && host) {
                        // The host registers itself as sender and streams from a background
                        // thread, so Handle returns promptly.
                        string source = LocalPath(Str(r)); Transfer t = new Transfer{Id=id,Receiver=false}; Begin(t); Start(delegate(){SendFile(t,source,false,null,false);}); return true;
                    }
                    // Any packet carrying the current id counts as activity for the watchdog.
                    Transfer current = Find(id); if (current != null) Interlocked.Exchange(ref current.Activity, DateTime.UtcNow.Ticks);
                    // A receiver is released here. A sender is only woken by MarkStopped and
                    // releases itself in SendFile. The reason is shown when no transfer matched or
                    // this call stopped it.
                    if (type == 69) { string reason = Str(r); bool stopped = current != null && MarkStopped(current,reason,true); if (stopped && current.Receiver) Release(current); if (current == null || stopped) Say("Hata: " + reason); return true; }
                    if (current == null) return true;
                    // The incoming name is validated but discarded; the target already set on the
                    // transfer is kept.
                    if (type == 67 && !host && current.Receiver) { Name(Str(r)); OpenReceiver(current,r.ReadInt64()); return true; }
                    if (type == 63 && current.Receiver) {
                        int seq=r.ReadInt32(); int n=r.ReadInt32(); if(n<0||n>Chunk)throw new IOException("Geçersiz dosya parçası boyutu.");
                        byte[] data=r.ReadBytes(n); if(data.Length!=n)throw new EndOfStreamException();
                        long done, length; lock(current.Sync){
                            // Chunks that arrive after a cancel or commit are dropped quietly.
                            if(current.Disposed||current.Cancelled||current.Phase==TransferPhase.Committed)return true;
                            // Chunks must arrive in order and fit the remaining length. With
                            // Sequence 4 expected, chunk 5 fails the transfer, as does a chunk
                            // larger than the bytes still due.
                            if(current.Phase!=TransferPhase.Receiving||current.Stream==null||seq!=current.Sequence||n>current.Length-current.Done)throw new IOException("Dosya parçası sırası veya boyutu geçersiz.");
                            current.Stream.Write(data,0,n); current.Hash.TransformBlock(data,0,n,null,0); current.Sequence++; current.Done+=n; done=current.Done; length=current.Length;
                        }
                        // Acknowledges the cumulative byte count; the sender stores it in Acked to
                        // reopen its window.
                        Tick(done,length); Send(65,id,delegate(BinaryWriter w){w.Write((byte)3);w.Write(done);}); return true;
                    }
                    if (type == 64 && current.Receiver) {
                        string digest=Str(r); lock(current.Sync){
                            if(current.Disposed||current.Cancelled||current.Phase==TransferPhase.Committed)return true;
                            if(current.Phase!=TransferPhase.Receiving||current.Stream==null||current.Done!=current.Length)throw new IOException("Dosya eksik alındı.");
                            // The commit proceeds only when every byte has arrived and the digest
                            // matches the sender's.
                            current.Hash.TransformFinalBlock(new byte[0],0,0); if(!string.Equals(digest,HashText(current.Hash.Hash),StringComparison.OrdinalIgnoreCase))throw new IOException("Dosya özeti eşleşmedi.");
                            // Flush(true) pushes the data to disk, and the stream is closed before
                            // the move, because it was opened with FileShare.None.
                            current.Phase=TransferPhase.Committing; current.Stream.Flush(true); current.Stream.Dispose(); current.Stream=null;
                            // A target created since the upload started is replaced only with
                            // overwrite permission. File.Replace is called with no backup file.
                            if(File.Exists(current.Target)){ if(!current.Overwrite)throw new IOException("Hedef dosya oluşturulmuş; üzerine yazılmadı."); File.Replace(current.Temp,current.Target,null); }
                            else File.Move(current.Temp,current.Target);
                            // Clearing Temp and TempOwned stops Dispose from deleting anything
                            // after the commit.
                            current.Temp = null; current.TempOwned = false;
                            current.Success=true; current.Phase=TransferPhase.Committed;
                        }
                        // The file is already saved, so a failed confirmation changes only the
                        // status text; the sender will then report an uncertain result.
                        bool ackSent = true; try { Send(65,id,delegate(BinaryWriter w){w.Write((byte)2);}); } catch { ackSent = false; }
                        Say(ackSent ? "Tamamlandı: " + Path.GetFileName(current.Target) : "Dosya kaydedildi; tamamlanma onayı gönderilemedi. Karşı tarafta sonuç belirsiz olabilir.");
                        Tick(current.Length,current.Length);
                        Release(current); return true;
                    }
                    if (type == 65 && !current.Receiver) {
                        byte part = r.ReadByte();
                        if (part == 3) {
                            // An acknowledgement only moves Acked forward and never past Length;
                            // stale or out-of-range values are ignored.
                            long acked = r.ReadInt64(); lock(current.Sync) if(!current.Disposed&&acked>=current.Acked&&acked<=current.Length){Interlocked.Exchange(ref current.Acked,acked); current.Credit.Set();} return true;
                        }
                        lock (current.Sync) {
                            if (current.Disposed) return true;
                            // Ready is ignored after a cancel. A commit confirmation counts only
                            // after EndSent, and it then records success even if a local cancel
                            // raced it, because the peer has already saved the file.
                            if (part == 1) { if (!current.Cancelled) current.Ready.Set(); }
                            else if (part == 2) { if (current.EndSent) { current.Success=true; current.Cancelled=false; current.Phase=TransferPhase.Committed; current.Finished.Set(); } }
                            else throw new IOException("Geçersiz dosya yanıtı.");
                        }
                        return true;
                    }
                    // Follows the same release rule as errors. A sender past EndSent warns that
                    // the file may already be saved.
                    if (type == 68) {
                        bool stopped = MarkStopped(current,"Aktarım iptal edildi.",false);
                        if (stopped && current.Receiver) Release(current);
                        if (stopped) Say((current.EndSent && !current.Receiver ? "Sonuç belirsiz: iptal isteği tamamlanma sırasında geldi; hedef dosyayı kontrol edin." : "Aktarım iptal edildi.") + (current.CleanupError == null ? "" : " Uyarı: " + current.CleanupError));
                        return true;
                    }
                    throw new IOException("Dosya mesajı bu işlemde kullanılamaz.");
                }
            } catch (OperationCanceledException) {
                // OpenReceiver throws this for an already cancelled transfer. A receiver is
                // released without further messages.
                Transfer current = Find(id); if (current != null && current.Receiver) Release(current);
            } catch (Exception e) {
                Transfer current = Find(id);
                // When a stop was already recorded, nothing more is reported. Otherwise the peer
                // gets an error packet and a receiver is released.
                bool failed = current == null || MarkStopped(current,e.Message,true);
                if (failed) { Error(id, e.Message); if (current != null && current.Receiver) Release(current); Say("Hata: " + e.Message + (current == null || current.CleanupError == null ? "" : " Uyarı: " + current.CleanupError)); }
            }
            return true;
        }

        /// <summary>
        /// Does nothing when there is no transfer or it has already stopped. A receiver is released
        /// at once; a sender is woken and releases itself.
        /// </summary>
        public void Cancel() {
            Transfer t; lock (gate) t = current; if (t == null) return;
            bool changed = MarkStopped(t,"Aktarım iptal edildi.",false); if (!changed) return;
            bool ambiguous; lock (t.Sync) ambiguous = t.EndSent && !t.Receiver;
            if (t.Receiver) Release(t);
            try { Send(68, t.Id, null); } catch { }
            Say((ambiguous ? "Sonuç belirsiz: iptal tamamlanma sırasında istendi; hedef dosyayı kontrol edin." : "Aktarım iptal edildi.") + (t.CleanupError == null ? "" : " Uyarı: " + t.CleanupError));
        }

        /// <summary>
        /// Sets flags only: later sends fail and incoming file packets are ignored.
        /// ObjectDisposedException is caught because the transfer may be disposed concurrently.
        /// </summary>
        public void RequestAbort() {
            abortRequested = true; Transfer t; lock (gate) t = current; if (t != null) { t.Cancelled = true; try { t.Credit.Set(); } catch (ObjectDisposedException) { } }
        }

        /// <summary>
        /// Runs once. It stops the watchdog and cancels the current transfer. A receiver still held
        /// in current is detached and disposed here; a sender is left to its own thread.
        /// </summary>
        public void Dispose() {
            if (closed) return; closed = true; watchdog.Dispose(); Cancel(); Transfer t; lock(gate){ t=current; if(t!=null&&t.Receiver)current=null; } if (t != null && t.Receiver) t.Dispose();
        }
    }
}
