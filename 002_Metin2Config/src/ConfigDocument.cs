/*
 * Reads a whitespace-separated key/value settings file and rewrites it with changed values,
 * keeping its encoding: UTF-8 with a byte order mark when one is present, otherwise code page
 * 1254. The constructor keeps the exact bytes it read, and Save refuses to write if the file on
 * disk no longer matches them, so each instance serves one load-and-save cycle. HoldGameFiles
 * keeps the client executables open while settings change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Metin2Config
{
    public sealed class ConfigDocument
    {
        private readonly string path;
        private readonly byte[] original;
        private readonly Encoding encoding;
        private readonly string[] lines;

        public ConfigDocument(string path)
        {
            this.path = Path.GetFullPath(path);
            original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            encoding = original != null && original.Take(3).SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF })
                ? new UTF8Encoding(true) : Encoding.GetEncoding(1254);
            // A missing file gives no lines. CRLF becomes LF and trailing newlines are dropped, so
            // "A 1\r\nB 2\r\n" yields ["A 1", "B 2"].
            lines = original == null ? Array.Empty<string>()
                : encoding.GetString(original).TrimStart('\uFEFF').Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        private static string Key(string line)
        {
            // Returns the first space- or tab-separated token, or "" for a blank line, so such
            // lines never match a change.
            return line.TrimStart().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        }

        public Dictionary<string, string> Values()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                string[] p = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                // A line with a key but no value is skipped. A repeated key keeps its last value.
                if (p.Length == 2) values[p[0]] = p[1].Trim();
            }
            return values;
        }

        public void Save(IDictionary<string, string> changes)
        {
            byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // The file counts as changed if it appeared, vanished, or differs by any byte from the
            // snapshot.
            if ((current == null) != (original == null) || current != null && !current.SequenceEqual(original))
                throw new IOException("Ayar dosyası başka bir işlem tarafından değişti. Pencereyi kapatıp yeniden açın.");
            var remaining = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
            var output = new List<string>();
            foreach (string line in lines)
            {
                string key = Key(line);
                string replacement;
                if (changes.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    // Only the first line with a changed key is rewritten, using that line's key
                    // casing. Later duplicates are dropped because the key has already left
                    // remaining.
                    if (remaining.TryGetValue(key, out replacement)) { output.Add(key + "\t\t" + replacement); remaining.Remove(key); }
                    continue;
                }
                output.Add(line);
            }
            // Keys never found in the file are appended at the end.
            output.AddRange(remaining.Select(p => p.Key + "\t\t" + p.Value));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, string.Join(Environment.NewLine, output) + Environment.NewLine, encoding);
                // The replaced file is kept as the .config-backup file. The finally block removes
                // the temp file if the move or replace fails.
                if (original == null) File.Move(temp, path); else File.Replace(temp, path, path + ".config-backup", true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static IDisposable HoldGameFiles(string root)
        {
            var handles = new Handles();
            try
            {
                foreach (string part in new[] { "metin2client.exe", "metin2client.bin", "x64/metin2client.exe", "x64/metin2client.bin" })
                {
                    string file = Path.Combine(root, part);
                    if (File.Exists(file))
                        handles.Files.Add(new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read));
                }
                return handles;
            }
            catch
            {
                // Closes any files already opened before reporting the failure.
                handles.Dispose();
                throw new IOException("Ayarları değiştirmeden önce oyunu kapatın ve klasörün yazma iznini kontrol edin.");
            }
        }

        private sealed class Handles : IDisposable
        {
            public readonly List<FileStream> Files = new List<FileStream>();
            public void Dispose() { foreach (FileStream file in Files) file.Dispose(); }
        }
    }
}
