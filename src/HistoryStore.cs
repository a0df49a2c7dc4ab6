/*
 * Rebuilds the newest-first list from the folder by reading each file's header line through Load.
 * Add writes a file and updates the list, and Entries hands out copies. Every entry carries its
 * file path and the byte offset where its payload starts, so the payload can be read later without
 * parsing the header again. One lock guards both the shared list and the file writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CtrlCTip
{
    /// <summary>
    /// One file per entry, named by the SHA-256 of its payload: a JSON header line with Kind,
    /// Caption, Thumbnail and Time, then the payload. Copying the same content again rewrites its
    /// file and moves it to the top. Thread-safe.
    /// </summary>
    internal sealed class HistoryStore
    {
        private readonly string _folder;
        private readonly object _lock = new object();
        /// <summary>
        /// Newest first.
        /// </summary>
        private readonly List<HistoryEntry> _entries = new List<HistoryEntry>();

        internal HistoryStore(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            // Files that cannot be read are left out.
            var loaded = new List<KeyValuePair<long, HistoryEntry>>();
            foreach (string path in Directory.GetFiles(folder, "*.clip"))
                try { loaded.Add(Load(path)); } catch (Exception) { }
            // Sorting on the Time ticks from each header rebuilds the order that Add keeps by
            // inserting at the front.
            _entries.AddRange(loaded.OrderByDescending(pair => pair.Key).Select(pair => pair.Value));
        }

        private static KeyValuePair<long, HistoryEntry> Load(string path)
        {
            byte[] head;
            using (FileStream stream = File.OpenRead(path))
            {
                var bytes = new List<byte>();
                // Reading byte by byte stops at the first newline; the newline is consumed but not
                // kept in head.
                for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
                {
                    if (b < 0) { throw new InvalidDataException(path); }
                    bytes.Add((byte)b);
                }
                head = bytes.ToArray();
            }
            var header = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(head));
            string thumbnail = header["Thumbnail"] as string;
            // Offset example: a 40-byte header puts its newline at byte 40, so the payload starts
            // at 41. Add also gets 41, because its head includes the newline.
            return new KeyValuePair<long, HistoryEntry>(Convert.ToInt64(header["Time"]), new HistoryEntry
            {
                PathName = path, PayloadOffset = head.Length + 1, Kind = (string)header["Kind"], Caption = (string)header["Caption"],
                Thumbnail = thumbnail == null ? null : Convert.FromBase64String(thumbnail)
            });
        }

        internal void Add(HistoryEntry entry, byte[] payload)
        {
            string name;
            using (SHA256 sha = SHA256.Create()) { name = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant(); }
            var header = new Dictionary<string, object>
            {
                { "Kind", entry.Kind }, { "Caption", entry.Caption }, { "Time", DateTime.UtcNow.Ticks },
                { "Thumbnail", entry.Thumbnail == null ? null : Convert.ToBase64String(entry.Thumbnail) }
            };
            byte[] head = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(header) + "\n");
            lock (_lock)
            {
                entry.PathName = Path.Combine(_folder, name + ".clip");
                entry.PayloadOffset = head.Length;
                using (FileStream stream = File.Create(entry.PathName)) { stream.Write(head, 0, head.Length); stream.Write(payload, 0, payload.Length); }
                // File.Create has already truncated any older file for the same payload, so its
                // stale entry is dropped before the new one goes on top, leaving one entry per
                // path.
                _entries.RemoveAll(old => old.PathName == entry.PathName);
                _entries.Insert(0, entry);
            }
        }

        /// <summary>
        /// Returns a copy so callers can enumerate it while Add runs on another thread.
        /// </summary>
        internal HistoryEntry[] Entries() { lock (_lock) { return _entries.ToArray(); } }
    }
}
