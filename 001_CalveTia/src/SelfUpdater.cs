/*
 * Verifies and installs launcher executable updates described by a signed release envelope, and
 * fetches and checks a guard DLL for 32 and 64 bit. LauncherRelease.Read parses the envelope and
 * checks its RSA signature, and VerifyFile matches a file's size and SHA-256 against it. Check
 * downloads a newer envelope and executable, Stage copies the executable with its envelope into a
 * fresh folder under .dx9update/selfupdate, and StartHelper runs that copy with --apply-launcher.
 * ApplyHelper then takes the .dx9update/lock file, Install replaces every launcher copy from
 * Targets with rollback on failure, and the first target is restarted. CheckFloor refuses older
 * releases and same-version releases with another hash. GardaniaPatch reads a CRC list per
 * channel, reuses files that pass size, CRC and PE checks, downloads and decompresses the rest,
 * and records verified entries that VerifyForLaunch rechecks before a start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalveTia
{
    /// <summary>
    /// One parsed release envelope whose signature has been checked; Envelope keeps the raw bytes
    /// so Stage and Install can write them out unchanged.
    /// </summary>
    public sealed class LauncherRelease
    {
        public Version Version;
        /// <summary>
        /// Lowercase 64-digit hex SHA-256 of the executable, as enforced by Read and compared by
        /// VerifyFile.
        /// </summary>
        public string Hash;
        /// <summary>
        /// Exact expected byte length of the executable, from 64 bytes up to 64 MiB.
        /// </summary>
        public long Size;
        public byte[] Envelope;

        /// <summary>
        /// Layout: an 8-byte header text, a 4-byte body length read with BitConverter, the body,
        /// then the remaining bytes as an RSA SHA-256 signature over the body. Any mismatch throws
        /// InvalidDataException.
        /// </summary>
        public static LauncherRelease Read(byte[] raw, RSAParameters key)
        {
            // The minimum of 397 is 12 header bytes, 1 body byte and 384 signature bytes. The 16
            // KiB cap matches the limits in Small, CheckFloor and Check.
            if (raw.Length < 397 || raw.Length > 16 * 1024 || Encoding.ASCII.GetString(raw, 0, 8) != "DX9LCH1\n")
                throw new InvalidDataException("Güncelleyici listesi geçersiz.");

            int bodyLength = BitConverter.ToInt32(raw, 8);
            // Every byte must be accounted for: a 500-byte envelope needs bodyLength 104 (500 - 12
            // - 384), so the signature is exactly the last 384 bytes.
            if (bodyLength < 1 || bodyLength != raw.Length - 12 - 384)
                throw new InvalidDataException("Güncelleyici listesi boyutu geçersiz.");

            byte[] body = raw.Skip(12).Take(bodyLength).ToArray();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported key from being saved in a machine key container when the
                // provider is disposed.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(key);
                // The signature is checked before the body is decoded, so no unsigned text reaches
                // the parsing below.
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), raw.Skip(12 + bodyLength).ToArray()))
                    throw new InvalidDataException("Güncelleyici imzası doğrulanamadı.");
            }

            // This decoder throws on invalid UTF-8 bytes instead of replacing them.
            string value = new UTF8Encoding(false, true).GetString(body);
            string[] lines = value.Split('\n');
            // The body must be three lines, each ending in \n: a fixed header, "version a.b.c.d"
            // with no leading zeros, and "hash size". The empty fourth element comes from the
            // final newline, so a missing or extra newline fails the check.
            if (lines.Length != 4 || lines[0] != "ALVOBEX-LAUNCHER-1" || lines[3] != "" ||
                !Regex.IsMatch(lines[1], "^version (0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$"))
                throw new InvalidDataException("Güncelleyici sürümü geçersiz.");

            // For example "<64 lowercase hex digits> 1048576" yields that Hash and a Size of
            // 1048576. Uppercase hex, extra spaces, or sizes under 64 or over 64 MiB are refused.
            string[] file = lines[2].Split(' ');
            long fileSize;
            if (file.Length != 2 || !Regex.IsMatch(file[0], "^[0-9a-f]{64}$") || !long.TryParse(file[1], out fileSize) ||
                fileSize < 64 || fileSize > 64 * 1024 * 1024)
                throw new InvalidDataException("Güncelleyici dosyası geçersiz.");

            return new LauncherRelease {
                Version = Version.Parse(lines[1].Substring("version ".Length)),
                Hash = file[0],
                Size = fileSize,
                Envelope = raw
            };
        }

        /// <summary>
        /// The file is opened with FileShare.Read, so it cannot be written while it is hashed. A
        /// length mismatch fails before the hash is compared, and either failure throws
        /// IOException.
        /// </summary>
        public void VerifyFile(string path)
        {
            Paths.CheckLinks(path);
            using (FileStream input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
                if (input.Length != Size || BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != Hash)
                    throw new IOException("Yeni güncelleyicinin içeriği doğrulanamadı.");
        }
    }

    public static class SelfUpdate
    {
        /// <summary>
        /// Releases below this version are ignored by Check and refused by CheckFloor, and Bridge
        /// requires an exact match.
        /// </summary>
        public const string BuildVersion = "3.0.0.57";
        public const string Tool = "dlls/CalveTia.exe";
        /// <summary>
        /// Path relative to the root that Bridge reads its envelope from.
        /// </summary>
        public const string LocalRelease = "dlls/launcher.release";

        /// <summary>
        /// The result is never empty. If no launcher exists, a new CalveTia.exe in runtime is the
        /// single target. The parent folder's copies come first only when runtime is a folder named
        /// "sistem" that GameRoot of its parent resolves back to. Install restarts targets[0].
        /// </summary>
        public static List<string> Targets(string runtime)
        {
            // Trimming the trailing separator makes GetFileName and GetDirectoryName act on the
            // folder itself. For example "C:\Game\sistem\" becomes "C:\Game\sistem", with name
            // "sistem" and parent "C:\Game", so the GameRoot comparison can match.
            runtime = Path.GetFullPath(runtime).TrimEnd(Path.DirectorySeparatorChar);
            Paths.CheckLinks(runtime);

            List<string> result = new List<string>();
            string[] names = { "Oyunu Başlat.exe", "CalveTia.exe" };
            string parent = Path.GetDirectoryName(runtime);
            // Copies in the parent folder are taken only when GameRoot(parent) resolves back to
            // runtime itself.
            if (Path.GetFileName(runtime).Equals("sistem", StringComparison.OrdinalIgnoreCase) &&
                GameTargets.GameRoot(parent).Equals(runtime, StringComparison.OrdinalIgnoreCase))
                foreach (string name in names)
                {
                    string path = Paths.Safe(parent, name);
                    if (File.Exists(path)) result.Add(path);
                }

            // Order is parent "Oyunu Başlat.exe", parent CalveTia.exe, then the same two in
            // runtime, keeping only files that exist.
            foreach (string name in names)
            {
                string path = Paths.Safe(runtime, name);
                if (File.Exists(path)) result.Add(path);
            }

            // This fallback gives Install a targets[0] to create and restart even on a first
            // install.
            if (result.Count == 0)
                result.Add(Paths.Safe(runtime, "CalveTia.exe"));
            return result;
        }

        public static void CheckFloor(string runtime, LauncherRelease release, RSAParameters key)
        {
            if (release.Version < Version.Parse(BuildVersion))
                throw new IOException("Eski güncelleyici sürümü kabul edilmedi.");

            string file = Paths.Safe(runtime, ".dx9update/launcher.release");
            if (!File.Exists(file)) return;
            FileInfo info = new FileInfo(file);
            // The size is checked before reading, so a large file is never loaded into memory.
            if (info.Length > 16 * 1024)
                throw new IOException("Güncelleyici kaydı geçersiz.");
            // The recorded envelope is verified again with the same key, so a changed record
            // throws instead of being used as the floor.
            LauncherRelease current = LauncherRelease.Read(File.ReadAllBytes(file), key);
            if (release.Version < current.Version || (release.Version == current.Version && release.Hash != current.Hash))
                throw new IOException("Güncelleyici sürümü geriye alınamaz veya aynı sürüm değiştirilemez.");
        }

        /// <summary>
        /// Reads a whole envelope file after Paths.CheckLinks, refusing anything over 16 KiB before
        /// it is read.
        /// </summary>
        static byte[] Small(string path)
        {
            Paths.CheckLinks(path);
            if (new FileInfo(path).Length > 16 * 1024)
                throw new IOException("Güncelleyici listesi çok büyük.");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Order: floor check, verify the source, copy it into a new folder, verify the copy, then
        /// write the envelope beside it. ApplyHelper later finds launcher.release in its own
        /// folder. Returns the path of the staged executable.
        /// </summary>
        public static string Stage(string root, string source, LauncherRelease release,
            RSAParameters key)
        {
            CheckFloor(root, release, key);
            release.VerifyFile(source);
            // The "N" format gives 32 lowercase hex digits, which is exactly what ApplyHelper's
            // path pattern expects.
            string directory = Paths.Safe(root, ".dx9update/selfupdate/" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string staged = Paths.Safe(directory, "CalveTia.exe");
            File.Copy(source, staged);
            // The copy is verified again because the source was closed after the first check and
            // could change before the copy.
            release.VerifyFile(staged);
            Paths.Atomic(Paths.Safe(directory, "launcher.release"), release.Envelope);
            return staged;
        }

        /// <summary>
        /// Starts the staged copy without the shell, in its own folder, and does not wait for it to
        /// exit.
        /// </summary>
        static void StartHelper(string executable)
        {
            Process.Start(new ProcessStartInfo {
                FileName = executable,
                Arguments = "--apply-launcher",
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false
            });
        }

        /// <summary>
        /// Must run from a folder named dlls, whose parent is the root. The version must equal
        /// BuildVersion exactly, and Stage then checks this executable's own hash against the
        /// envelope before handing over to the helper.
        /// </summary>
        public static void Bridge()
        {
            string current = Process.GetCurrentProcess().MainModule.FileName;
            string runtime = Path.GetDirectoryName(current);
            if (!Path.GetFileName(runtime).Equals("dlls", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Geçiş programının yolu geçersiz.");
            string root = Path.GetDirectoryName(runtime);

            RSAParameters key = TrustedKey.Parse(TrustedKey.Blob());
            LauncherRelease release = LauncherRelease.Read(Small(Paths.Safe(root, LocalRelease)), key);
            if (release.Version != Version.Parse(BuildVersion))
                throw new IOException("Geçiş programı sürümü uyuşmuyor.");
            StartHelper(Stage(root, current, release, key));
        }
        /// <summary>
        /// The helper must run from &lt;root&gt;/.dx9update/selfupdate/&lt;32 hex digits&gt;/, and
        /// the root is taken three levels above that folder. It verifies its own file against the
        /// envelope staged beside it before doing anything.
        /// </summary>
        public static void ApplyHelper()
        {
            string current = Process.GetCurrentProcess().MainModule.FileName;
            string stage = Path.GetDirectoryName(current);
            if (!Regex.IsMatch(Path.GetFileName(stage), "^[0-9a-f]{32}$") ||
                Path.GetFileName(Path.GetDirectoryName(stage)) != "selfupdate" ||
                Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(stage))) != ".dx9update")
                throw new IOException("Güncelleyici yardımcısının yolu geçersiz.");
            string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(stage)));

            RSAParameters key = TrustedKey.Parse(TrustedKey.Blob());
            LauncherRelease release = LauncherRelease.Read(Small(Paths.Safe(stage, "launcher.release")), key);
            release.VerifyFile(current);

            // Stopping the game and opening the lock file with FileShare.None are retried together
            // every 250 ms on IOException. After 120 seconds the last error is rethrown. Holding
            // the lock keeps two helpers from installing at once.
            DateTime deadline = DateTime.UtcNow.AddSeconds(120);
            FileStream guard = null;
            while (guard == null)
                try {
                    GameTargets.EnsureStopped(root);
                    guard = new FileStream(Paths.Safe(root, ".dx9update/lock"), FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    if (DateTime.UtcNow >= deadline) throw;
                    Thread.Sleep(250);
                }
            string restart;
            // The lock is released before the restart, so the restarted launcher can open it.
            using (guard)
                restart = Install(root, current, release, key);
            Process.Start(new ProcessStartInfo {
                FileName = restart,
                WorkingDirectory = Path.GetDirectoryName(restart),
                UseShellExecute = false
            });
        }


        /// <summary>
        /// The staged file stays open with FileShare.Read during the whole install, so it cannot be
        /// changed between verification and the copies. Returns targets[0] for ApplyHelper to
        /// start.
        /// </summary>
        public static string Install(string root, string staged, LauncherRelease release,
            RSAParameters key)
        {
            CheckFloor(root, release, key);
            using (File.Open(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                release.VerifyFile(staged);
                // Each existing target is opened exclusively and closed at once, so a launcher
                // still in use throws here, before any file is changed.
                List<string> targets = Targets(root);
                foreach (string target in targets)
                    if (File.Exists(target))
                        using (File.Open(target, FileMode.Open,
                            FileAccess.Read, FileShare.None)) { }

                // Each install gets its own backup folder, so earlier backups are never
                // overwritten.
                string backup = Paths.Safe(root, ".dx9update/launcher_backups/" +
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(backup);
                List<Tuple<string, string>> replaced = new List<Tuple<string, string>>();
                try {
                    foreach (string target in targets) {
                        // Backups are named by index (0.exe, 1.exe, …), which matches each
                        // target's position in replaced.
                        string saved = Path.Combine(backup, replaced.Count + ".exe");
                        // The temporary file sits beside the target, so File.Replace and File.Move
                        // work within one folder.
                        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try {
                            File.Copy(staged, temporary);
                            release.VerifyFile(temporary);
                            // File.Replace moves the old target into the backup, while a new
                            // target is simply moved into place.
                            if (File.Exists(target))
                                File.Replace(temporary, target, saved);
                            else
                                File.Move(temporary, target);
                            // A pair is recorded only after its replacement succeeds, so rollback
                            // touches only completed targets.
                            replaced.Add(Tuple.Create(target, saved));
                        } finally {
                            // Removes the temporary copy whether the copy, verification or
                            // replacement failed.
                            if (File.Exists(temporary)) File.Delete(temporary);
                        }
                    }
                    // The envelope is written last, so the floor that CheckFloor reads rises only
                    // after every target has been replaced.
                    Paths.Atomic(Paths.Safe(root, ".dx9update/launcher.release"), release.Envelope);
                } catch {
                    // Rollback runs newest first: a target with a backup is restored from it, and
                    // one that had none is deleted. The original error is then rethrown.
                    foreach (Tuple<string, string> old in replaced.AsEnumerable().Reverse())
                        if (File.Exists(old.Item2))
                            File.Replace(old.Item2, old.Item1, null);
                        else
                            File.Delete(old.Item1);
                    throw;
                }
                return targets[0];
            }
        }

        /// <summary>
        /// Returns false when the server has no release (404), the release is older than
        /// BuildVersion, or the running file already matches. Returns true once a helper has been
        /// started. Other failures throw.
        /// </summary>
        public static async Task<bool> Check(Uri server, HttpClient http, RSAParameters key,
            CancellationToken token)
        {
            // The base path must end in "/", so "latest.launcher" resolves inside it: /upd/
            // resolves to /upd/latest.launcher, while /upd would resolve to /latest.launcher.
            if (server.Scheme != "https" || server.UserInfo != "" || server.Fragment != "" ||
                server.Query != "" || !server.AbsolutePath.EndsWith("/"))
                throw new IOException("Güncelleyici yenileme adresi HTTPS olmalı.");

            byte[] raw;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "latest.launcher")))
            {
                // Asks caches not to serve a stale release list.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound) return false;
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096]; int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0)
                        {
                            // The same 16 KiB cap as Read is applied while streaming, so an
                            // oversized response stops early.
                            if (memory.Length + count > 16 * 1024)
                                throw new IOException("Güncelleyici listesi çok büyük.");
                            memory.Write(buffer, 0, count);
                        }
                        raw = memory.ToArray();
                    }
                }
            }

            LauncherRelease release = LauncherRelease.Read(raw, key);
            token.ThrowIfCancellationRequested();
            // An older release only means there is nothing to do; this check runs before
            // CheckFloor, which would throw for the same case.
            if (release.Version < Version.Parse(BuildVersion)) return false;
            string root = GameTargets.GameRoot(AppDomain.CurrentDomain.BaseDirectory);
            CheckFloor(root, release, key);
            string current = Process.GetCurrentProcess().MainModule.FileName;
            // Compares sizes first, so the hash is computed only when the lengths already agree.
            if (new FileInfo(current).Length == release.Size &&
                Paths.HashFile(current, token) == release.Hash)
                return false;

            // A unique name opened with CreateNew means an existing file is never overwritten.
            string download = Paths.Safe(root, ".dx9update/launcher-download-" +
                Guid.NewGuid().ToString("N") + ".exe");
            try {
                // The executable is fetched by its hash, as chunks/<hash>.bin relative to the
                // server.
                using (HttpResponseMessage response = await http.GetAsync(new Uri(server,
                    "chunks/" + release.Hash + ".bin"), HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(download, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024]; int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0)
                        {
                            // Stops as soon as more bytes than Size arrive. A short download is
                            // caught by VerifyFile inside Stage.
                            if (output.Length + count > release.Size)
                                throw new IOException("Güncelleyici indirme boyutu geçersiz.");
                            await output.WriteAsync(buffer, 0, count, token);
                        }
                        // Flushes to disk before Stage reopens the file for hashing.
                        output.Flush(true);
                    }
                }
                token.ThrowIfCancellationRequested();
                StartHelper(Stage(root, download, release, key));
                return true;
            } finally {
                // The download is deleted in every case, because Stage has already copied it into
                // its own folder.
                if (File.Exists(download)) File.Delete(download);
            }
        }
    }
    /// <summary>
    /// Configure is optional, and Update fills the verified entries that Architecture, Has64, Has32
    /// and VerifyForLaunch read.
    /// </summary>
    public sealed class GardaniaPatch
    {
        public const string DefaultUrl = "https://cloud.gardania.org/";
        public const string DefaultVersion = "guard_v1.0";
        public const string DefaultVersion64 = "guard_v1.0-x64";
        /// <summary>
        /// Standard reflected CRC-32 table, built once per process.
        /// </summary>
        static readonly uint[] CrcTable = MakeCrcTable();
        const int MaxFile = 64 * 1024 * 1024;
        /// <summary>
        /// One crclist line: the channel it came from, the expected size and CRC, and whether it is
        /// a 64-bit file. Local is the relative install path, under x64/ for 64-bit.
        /// </summary>
        sealed class Record
        {
            public string Name, Channel; public int Size; public uint Crc; public bool Is64;
            public string Local { get { return (Is64 ? "x64/" : "") + "gardania/GardaniaGuard.dll"; } }
        }

        readonly string root;
        readonly HttpClient http;
        readonly Func<byte[], int, byte[]> decompress;
        /// <summary>
        /// Keyed by Is64 and holding entries confirmed by the last Update. Configure and the start
        /// of Update both clear it.
        /// </summary>
        readonly Dictionary<bool, Entry> verified = new Dictionary<bool, Entry>();
        Uri source = new Uri(DefaultUrl);
        string version = DefaultVersion;
        string version64 = DefaultVersion64;
        /// <summary>
        /// The no-op default lets callers skip setting Progress.
        /// </summary>
        public Action<string> Progress = delegate { };
        public GardaniaPatch(string root, HttpClient http, Func<byte[], int, byte[]> decompress)
        { this.root = Path.GetFullPath(root); this.http = http; this.decompress = decompress; }

        /// <summary>
        /// At most one foreground_patch element is allowed, and without one the defaults are kept.
        /// If the element exists but lacks crcpatch_url or crcversion, the null value fails
        /// validation and throws.
        /// </summary>
        public void Configure(System.Xml.Linq.XElement config)
        {
            List<System.Xml.Linq.XElement> patches = config.Elements("foreground_patch").ToList();
            if (patches.Count > 1)
                throw new InvalidDataException("Gardania için tek foreground_patch ayarı olmalı.");
            System.Xml.Linq.XElement patch = patches.SingleOrDefault();
            string url = patch == null ? DefaultUrl : (string)patch.Attribute("crcpatch_url");
            string value = patch == null ? DefaultVersion : (string)patch.Attribute("crcversion");
            string value64 = patch == null ? null : (string)patch.Attribute("crcversion_x64");
            // For example crcversion "guard_v1.0-x64" without crcversion_x64 becomes version
            // "guard_v1.0" and version64 "guard_v1.0-x64".
            if (value == DefaultVersion64) { value64 = value64 ?? value; value = DefaultVersion; }
            // A missing 64-bit channel defaults to DefaultVersion64 only when the 32-bit channel
            // is the default. Otherwise it stays null, and Update looks for no separate 64-bit
            // list.
            value64 = value64 ?? (value == DefaultVersion ? DefaultVersion64 : null);
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                uri.Scheme != "http" && uri.Scheme != "https" ||
                !uri.Host.Equals("cloud.gardania.org", StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" ||
                uri.Fragment != "" || uri.AbsolutePath != "/" || value == null || !ValidVersion(value) ||
                value64 != null && !ValidVersion(value64))
                throw new InvalidDataException("Gardania güncelleme adresi veya sürümü geçersiz.");
            source = new Uri(DefaultUrl); version = value; version64 = value64; verified.Clear();
        }
        /// <summary>
        /// Accepts 1 to 64 characters of letters, digits, "_", "-" and ".", not starting with "."
        /// and never containing "..". A value therefore cannot hold "/" and stays one URL segment.
        /// </summary>
        static bool ValidVersion(string value)
        { return Regex.IsMatch(value, @"\A[a-zA-Z0-9_-][a-zA-Z0-9_.-]{0,63}\z") && !value.Contains(".."); }
        /// <summary>
        /// Each line holds a hex CRC, a size, two more unsigned numbers that are not kept, and a
        /// name. Only GardaniaGuard.dll is allowed, plus x64/GardaniaGuard.dll in a non-64 channel.
        /// Repeats are refused regardless of case. An empty list throws.
        /// </summary>
        static List<Record> Parse(byte[] raw, string channel, bool is64Channel = false)
        {
            List<Record> records = new List<Record>();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in new UTF8Encoding(false, true).GetString(raw).Split('\n'))
            {
                string item = line.TrimEnd('\r');
                if (item.Length == 0) continue;
                // Trailing CR was already stripped, so lists with CRLF endings parse. Fields are
                // CRC hex, size, two unsigned numbers, and the name.
                Match match = Regex.Match(item, @"\A([0-9a-fA-F]{1,8}) ([0-9]+) ([0-9]+) ([0-9]+) ([^\r\n]+)\z");
                uint fileCrc, size, offset;
                if (!match.Success || !uint.TryParse(match.Groups[2].Value, out size) ||
                    size < 64 || size > MaxFile || !uint.TryParse(match.Groups[3].Value, out offset) ||
                    !uint.TryParse(match.Groups[4].Value, out fileCrc))
                    throw new InvalidDataException("Gardania crclist kaydı geçersiz.");
                // Backslashes are turned into slashes before the name check. Every record from a
                // 64-bit channel, and any x64/ name, is marked Is64.
                string native = match.Groups[5].Value.Replace('\\', '/');
                if ((native != "GardaniaGuard.dll" && (is64Channel || native != "x64/GardaniaGuard.dll")) || !names.Add(native))
                    throw new InvalidDataException("Gardania listesinde desteklenmeyen veya tekrarlanan dosya: " + native);
                records.Add(new Record { Name = native, Channel = channel, Size = (int)size,
                    Crc = uint.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture),
                    Is64 = is64Channel || native.StartsWith("x64/", StringComparison.Ordinal) });
            }
            if (records.Count == 0) throw new InvalidDataException("Gardania dosya listesi boş.");
            return records;
        }
        /// <summary>
        /// Uses the reflected polynomial 0xEDB88320 with all-ones start and final inversion in Crc,
        /// so "123456789" gives CBF43926.
        /// </summary>
        static uint[] MakeCrcTable()
        {
            uint[] result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                result[i] = value;
            }
            return result;
        }

        static uint Crc(byte[] data)
        {
            uint value = 0xFFFFFFFF;
            foreach (byte part in data)
                value = CrcTable[(value ^ part) & 0xFF] ^ (value >> 8);
            return ~value;
        }

        /// <summary>
        /// Checks size and CRC against the list first, then the PE header for the expected
        /// architecture.
        /// </summary>
        static void Verify(byte[] data, Record record)
        {
            if (data.Length != record.Size || Crc(data) != record.Crc)
                throw new InvalidDataException("Gardania dosyası boyut/CRC kontrolünden geçemedi.");
            VerifyMachine(data, record.Is64);
        }
        /// <summary>
        /// Files under 64 bytes get offset 0 and fail. Requiring offset ≤ Length − 24 keeps the PE
        /// signature, the machine field at +4 and the characteristics at +22 inside the data. The
        /// machine must be 0x8664 for 64-bit or 0x14C for 32-bit, and the DLL characteristics bit
        /// 0x2000 must be set.
        /// </summary>
        static void VerifyMachine(byte[] data, bool is64)
        {
            uint offset = data.Length >= 0x40 ? BitConverter.ToUInt32(data, 0x3C) : 0;
            if (offset < 0x40 || offset > data.Length - 24 ||
                data[0] != 'M' || data[1] != 'Z' ||
                BitConverter.ToUInt32(data, (int)offset) != 0x00004550 ||
                BitConverter.ToUInt16(data, (int)offset + 4) != (is64 ? 0x8664 : 0x014C) ||
                (BitConverter.ToUInt16(data, (int)offset + 22) & 0x2000) == 0)
                throw new InvalidDataException("Gardania DLL mimarisi geçersiz; sağlayıcının uygun 32/64 bit dosyası gerekli.");
        }
        /// <summary>
        /// The caller's token is combined with a two-minute timeout. With optional set, a 404
        /// returns null; otherwise failures throw. The result never exceeds limit bytes.
        /// </summary>
        async Task<byte[]> Fetch(string channel, string name, int limit, CancellationToken token, bool optional = false)
        {
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(source, channel + "/" + name)))
            {
                linked.CancelAfter(TimeSpan.FromMinutes(2));
                request.Headers.UserAgent.ParseAdd("CalveTia/1.0");
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, linked.Token))
                {
                    // Takes the request URI carried back by the response, so a redirect to another
                    // scheme, host or port is refused before any body is read.
                    Uri final = response.RequestMessage == null ? request.RequestUri : response.RequestMessage.RequestUri;
                    if (final.Scheme != "https" || !final.Host.Equals(source.Host, StringComparison.OrdinalIgnoreCase) ||
                        !final.IsDefaultPort || final.UserInfo != "")
                        throw new IOException("Gardania indirmesi farklı veya güvensiz bir adrese yönlendirildi.");

                    if (optional && response.StatusCode == HttpStatusCode.NotFound)
                        return null;
                    response.EnsureSuccessStatusCode();
                    // Encoded bodies are refused, so the size and CRC checks always apply to the
                    // raw bytes. A declared length over the limit fails before reading.
                    if (response.Content.Headers.ContentEncoding.Count != 0 ||
                        response.Content.Headers.ContentLength > limit)
                        throw new InvalidDataException("Gardania indirme boyutu veya kodlaması geçersiz.");

                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (CancellationTokenRegistration close = linked.Token.Register(() => input.Dispose()))
                    using (MemoryStream output = new MemoryStream())
                    {
                        byte[] buffer = new byte[32 * 1024]; int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token)) != 0)
                        {
                            if (output.Length + count > limit)
                                throw new InvalidDataException("Gardania indirme sınırı aşıldı.");
                            output.Write(buffer, 0, count);
                        }
                        // A body shorter than the declared Content-Length throws instead of
                        // returning partial data.
                        if (response.Content.Headers.ContentLength != null &&
                            output.Length != response.Content.Headers.ContentLength.Value)
                            throw new EndOfStreamException("Gardania indirmesi tamamlanmadı.");
                        return output.ToArray();
                    }
                }
            }
        }

        public async Task Update(CancellationToken token, bool x86Only = false, IEnumerable<Entry> signedFiles = null)
        {
            verified.Clear();
            Progress("Gardania Guard kontrol ediliyor…");
            Dictionary<bool, Entry> staged = new Dictionary<bool, Entry>();
            // A signed 32-bit guard listed in signedFiles replaces the downloaded 32-bit file.
            // With x86Only, it is checked and recorded without any network access.
            Entry signed32 = signedFiles == null ? null : signedFiles.SingleOrDefault(entry =>
                entry.Name.Equals(Paths.SignedGuard32, StringComparison.OrdinalIgnoreCase));
            if (signed32 != null) {
                string staged32 = Paths.Safe(root, signed32.Name);
                if (signed32.Size < 64 || signed32.Size > MaxFile || !Paths.Matches(staged32, signed32, token))
                    throw new InvalidDataException("İmzalı 32 bit Gardania Guard dosyası eksik veya bozuk.");
                VerifyMachine(File.ReadAllBytes(staged32), false);
                if (x86Only) { verified.Add(false, signed32); return; }
                staged.Add(false, signed32);
            }
            List<Record> records = Parse(await Fetch(version, "crclist", 64 * 1024, token), version);
            // x86Only drops 64-bit records. Otherwise, when the main list has no 64-bit record,
            // the separate 64-bit list is fetched, and a 404 on it just leaves 64-bit out.
            if (x86Only) {
                records.RemoveAll(record => record.Is64);
                if (records.Count == 0)
                    throw new InvalidDataException("32 bit Guard dosyası yayın listesinde yok.");
            } else if (version64 != null && !records.Any(record => record.Is64)) {
                byte[] alternative = await Fetch(version64, "crclist", 64 * 1024, token, optional: true);
                if (alternative != null) records.AddRange(Parse(alternative, version64, true));
            }
            if (signed32 != null) records.RemoveAll(record => !record.Is64);
            Dictionary<Record, byte[]> unpacked = new Dictionary<Record, byte[]>();

            foreach (Record record in records)
            {
                token.ThrowIfCancellationRequested();
                string target = Paths.Safe(root, record.Local);
                byte[] existing = null;
                // A file already on disk is reused if it passes every check, and any check failure
                // falls back to downloading.
                if (File.Exists(target) && new FileInfo(target).Length == record.Size)
                {
                    existing = File.ReadAllBytes(target);
                    try { Verify(existing, record); } catch (InvalidDataException) { existing = null; }
                }
                if (existing == null)
                {
                    Progress("Gardania Guard indiriliyor · " + (record.Is64 ? "64 bit" : "32 bit"));
                    // The limit allows for compression overhead: a Size of 1,048,576 allows
                    // 1,048,576 + 65,536 + 71 = 1,114,183 bytes.
                    byte[] packed = await Fetch(record.Channel, record.Name + ".lz",
                        record.Size + record.Size / 16 + 71, token);
                    // The first four bytes must state the unpacked size, and only the bytes after
                    // them are passed to decompress.
                    if (packed.Length < 7 || BitConverter.ToUInt32(packed, 0) != record.Size)
                        throw new InvalidDataException("Gardania LZ başlığı geçersiz.");
                    existing = decompress(packed.Skip(4).ToArray(), record.Size);
                    Verify(existing, record);
                    unpacked.Add(record, existing);
                }
                staged.Add(record.Is64, new Entry { Name = record.Local, Size = existing.Length, Hash = Paths.Hash(existing) });
            }

            token.ThrowIfCancellationRequested();
            // The game is stopped only when something must be written. Writes happen after every
            // download has passed verification, so a failure leaves the disk unchanged.
            if (unpacked.Count != 0) GameTargets.EnsureStopped(root);
            foreach (KeyValuePair<Record, byte[]> item in unpacked)
                Paths.Atomic(Paths.Safe(root, item.Key.Local), item.Value);
            // verified is filled last, so an exception anywhere above leaves it empty after the
            // clear at the start.
            foreach (KeyValuePair<bool, Entry> ready in staged)
                verified.Add(ready.Key, ready.Value);
        }

        /// <summary>
        /// "auto" becomes "x86" only when just the 32-bit guard is verified; any other preference
        /// is returned unchanged.
        /// </summary>
        public string Architecture(string preference)
        { return preference == "auto" && !Has64 && Has32 ? "x86" : preference; }

        public bool Has64 { get { return verified.ContainsKey(true); } }
        public bool Has32 { get { return verified.ContainsKey(false); } }
        /// <summary>
        /// An executable directly in root/x64 needs the 64-bit entry, and any other path needs the
        /// 32-bit one. The file on disk is matched again against the entry recorded by Update.
        /// </summary>
        public void VerifyForLaunch(string executable, CancellationToken token)
        {
            bool is64 = Path.GetDirectoryName(Path.GetFullPath(executable))
                .Equals(Path.Combine(root, "x64"), StringComparison.OrdinalIgnoreCase);
            Entry entry; if (!verified.TryGetValue(is64, out entry))
                throw new IOException(is64 ? "Gardania şu anda 64 bit Guard yayımlamıyor. Otomatik veya 32 bit seçin." : "32 bit Gardania Guard hazır değil. Güncellemeyi yeniden kontrol edin.");
            if (!Paths.Matches(Paths.Safe(root, entry.Name), entry, token))
                throw new IOException("Gardania Guard dosyası değişmiş veya eksik. Güncellemeyi yeniden kontrol edin.");
        }
    }
}
