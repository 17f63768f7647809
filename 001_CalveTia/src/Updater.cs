/*
 * Checks a signed update catalog and the game folder it applies to. TrustedKey loads an RSA public
 * key from an embedded resource. Catalog.Read checks the envelope's signature with that key and
 * parses the file list, and Paths keeps every listed name inside allowed locations under the game
 * root while rejecting reparse points. FileVerificationCache keeps size and timestamp stamps
 * between runs so unchanged files are not hashed again. GameTargets finds the game root, checks
 * that the game executables are not in use, and checks the PE architecture. Files are written to a
 * temp file first, then moved or replaced into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace CalveTia {
/// <summary>
/// A subtype of IOException, so any handler that catches IOException also catches it.
/// </summary>
public sealed class TransferInterruptedException : IOException {
 public TransferInterruptedException(string message, Exception inner = null) : base(message, inner) { }
}

public static class TrustedKey {
 /// <summary>
 /// Reads the embedded text and turns every "0x" followed by two hex digits into one byte, in the
 /// order they appear.
 /// </summary>
 public static byte[] Blob() {
  using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("TrustedPublicKey")))
   return Regex.Matches(r.ReadToEnd(), "0x([0-9a-fA-F]{2})\\b").Cast<Match>().Select(m => Convert.ToByte(m.Groups[1].Value, 16)).ToArray();
 }

 /// <summary>
 /// The blob needs the "RSA1" magic, then little-endian uint32 values 3072, 3 and 384 at offsets 4,
 /// 8 and 12. Bytes 16 to 23 are not checked. It must be exactly 411 bytes long: a 3-byte exponent
 /// at offset 24 and a 384-byte modulus at offset 27.
 /// </summary>
 public static RSAParameters Parse(byte[] blob) {
  if (blob.Length < 24 || Encoding.ASCII.GetString(blob, 0, 4) != "RSA1" || BitConverter.ToUInt32(blob, 4) != 3072 || BitConverter.ToUInt32(blob, 8) != 3 || BitConverter.ToUInt32(blob, 12) != 384 || blob.Length != 24 + 3 + 384) throw new InvalidDataException("Doğrulama anahtarı geçersiz.");
  return new RSAParameters { Exponent = blob.Skip(24).Take(3).ToArray(), Modulus = blob.Skip(27).ToArray() };
 }
}

public static class GameTargets {
 public static readonly string[] Names = { "metin2client.exe", "metin2client.bin", "x64/metin2client.exe", "x64/metin2client.bin" };
 /// <summary>
 /// Uses the launcher folder if it holds CalveTia.config.xml. Otherwise it uses the "sistem"
 /// subfolder if that holds the file, and falls back to the launcher folder when neither does.
 /// </summary>
 public static string GameRoot(string launcherDirectory) {
  string launcher = Path.GetFullPath(launcherDirectory); Paths.CheckLinks(launcher);
  if (File.Exists(Paths.Safe(launcher, "CalveTia.config.xml"))) return launcher;
  string child = Paths.Safe(launcher, "sistem");
  return File.Exists(Paths.Safe(child, "CalveTia.config.xml")) ? child : launcher;
 }
 /// <summary>
 /// EnsureStopped probes these files: the client entry points plus the x64 converter and
 /// config.exe.
 /// </summary>
 public static IEnumerable<string> LockNames { get { return Names.Concat(new[] { "x64/gr2conv.exe", "config.exe" }); } }
 /// <summary>
 /// Matching is case-sensitive; ValidateName passes in a lowercased name. For example,
 /// "x64/lib/enc/a.pyc" is accepted, but "x64/egm_cache/a/b.egm" is rejected because the cache
 /// folders allow only direct children.
 /// </summary>
 public static bool IsRuntime64(string name) {
  if (!name.StartsWith("x64/", StringComparison.Ordinal)) return false;
  string relative = name.Substring(4);
  if (relative == "metin2client.exe" || relative == "metin2client.bin" || relative == "gr2conv.exe") return true;
  // 10 and 11 are the lengths of "egm_cache/" and "tree_cache/".
  if (relative.StartsWith("egm_cache/") && !relative.Substring(10).Contains('/') && relative.EndsWith(".egm")) return true;
  if (relative.StartsWith("tree_cache/") && !relative.Substring(11).Contains('/') && relative.EndsWith(".etr")) return true;
  // && binds tighter than ||. The two cases are a .dll, .pyd or .zip directly under x64/, or a
  // listed extension at any depth under lib/, dlls/ or miles/.
  return !relative.Contains('/') && (relative.EndsWith(".dll") || relative.EndsWith(".pyd") || relative.EndsWith(".zip")) || (relative.StartsWith("lib/") || relative.StartsWith("dlls/") || relative.StartsWith("miles/")) && new[] { ".dll", ".pyd", ".zip", ".py", ".pyc", ".m3d", ".asi", ".flt" }.Any(relative.EndsWith);
 }
 /// <summary>
 /// Any value other than "x86" or "x64", null included, becomes "auto".
 /// </summary>
 public static string Preference(string value) { return value == "x86" || value == "x64" ? value : "auto"; }
 /// <summary>
 /// Opening an existing file exclusively fails with IOException while another process holds it.
 /// That error is rethrown with the file name. Missing files are skipped.
 /// </summary>
 public static void EnsureStopped(string root) {
  foreach (string name in LockNames) { string path = Paths.Safe(root, name); if (File.Exists(path)) { try { using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } } catch (IOException ex) { throw new IOException("Önce açık oyun ve ayar pencerelerini kapat: " + name, ex); } } }
 }
 /// <summary>
 /// Checks that the file starts with "MZ" (23117), then reads the PE header offset at byte 60. The
 /// bounds check leaves room for the 4-byte "PE\0\0" signature and the 2-byte machine field: 0x8664
 /// for x64, 0x014C for x86.
 /// </summary>
 public static void VerifyMachine(string file, bool is64) {
  using (BinaryReader r = new BinaryReader(File.OpenRead(file))) {
   if (r.BaseStream.Length < 64 || r.ReadUInt16() != 23117) throw new IOException("Oyun EXE dosyası geçersiz.");
   r.BaseStream.Position = 60; uint offset = r.ReadUInt32();
   if (offset < 64 || offset > r.BaseStream.Length - 6) throw new IOException("Oyun EXE başlığı geçersiz.");
   r.BaseStream.Position = offset;
   if (r.ReadUInt32() != 0x00004550 || r.ReadUInt16() != (is64 ? 0x8664 : 0x014C)) throw new IOException("Oyun dosyasının mimarisi seçilen 32/64 bit sürümle uyuşmuyor. Yayını kontrol et.");
  }
 }
}

/// <summary>
/// Name is a slash-separated relative path, Hash is lowercase hex SHA-256, and Size is a byte
/// count.
/// </summary>
public sealed class Entry { public string Name, Hash; public long Size; }
public sealed class Catalog {
 public Version Version;
 public string Notes = "";
 public bool PatchOnly;
 public List<Entry> Files = new List<Entry>();
 /// <summary>
 /// Holds the raw signed bytes exactly as they were checked.
 /// </summary>
 public byte[] Envelope;
 /// <summary>
 /// Envelope layout is an 8-byte magic, an int32 text length at offset 8, the text, then a 384-byte
 /// signature. For example, a 1000-byte envelope must declare a text length of 604.
 /// </summary>
 public static Catalog Read(byte[] envelope, RSAParameters key) {
  if (envelope.Length < 396 || envelope.Length > 8 * 1024 * 1024 || Encoding.ASCII.GetString(envelope, 0, 8) != "DX9UPD1\n") throw new InvalidDataException("Güncelleme listesi geçersiz.");
  int textLength = BitConverter.ToInt32(envelope, 8);
  if (textLength < 1 || textLength != envelope.Length - 12 - 384) throw new InvalidDataException("Güncelleme boyutu geçersiz.");
  byte[] text = envelope.Skip(12).Take(textLength).ToArray(), sig = envelope.Skip(12 + textLength).ToArray();
  // Only the text is signed. The header and length are bound to it because the length must equal
  // the total size minus 396.
  using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false }) { rsa.ImportParameters(key); if (!rsa.VerifyData(text, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("Güncellemenin imzası doğrulanamadı."); }
  // The strict decoder throws on invalid UTF-8. The final element must be empty, so the text has
  // to end with a newline.
  string[] lines = new UTF8Encoding(false, true).GetString(text).Split('\n');
  if (lines.Length < 4 || lines.Length > 20000 || (lines[0] != "DX9-PATCH-1" && lines[0] != "DX9-PATCH-2") || lines.Last() != "" || !Regex.IsMatch(lines[1], @"^version (0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$")) throw new InvalidDataException("Güncelleme içeriği geçersiz.");
  Catalog catalog = new Catalog { Version = Version.Parse(lines[1].Substring(8)), Envelope = envelope, PatchOnly = lines[0] == "DX9-PATCH-2" };
  int start = 2;
  if (lines[2].StartsWith("notes ", StringComparison.Ordinal)) {
   // 32006 is the 6-character "notes " prefix plus up to 32000 Base64 characters.
   if (lines[2].Length > 32006) throw new InvalidDataException("Güncelleme notları çok uzun.");
   catalog.Notes = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(lines[2].Substring(6)));
   if (catalog.Notes.Length > 4000 || catalog.Notes.Any(c => char.IsControl(c) && c != '\n' && c != '\t')) throw new InvalidDataException("Güncelleme notları geçersiz.");
   start = 3;
  }
  HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Every line between the header lines and the trailing empty element must be "hash size
  // base64name". A blank line in the middle splits into one part and is rejected.
  foreach (string line in lines.Skip(start).Take(lines.Length - start - 1)) {
   string[] p = line.Split(' ');
   long size;
   if (p.Length != 3 || !Regex.IsMatch(p[0], "^[0-9a-f]{64}$") || !long.TryParse(p[1], out size) || size < 0 || size > int.MaxValue) throw new InvalidDataException("Güncelleme dosya kaydı geçersiz.");
   string name = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(p[2]));
   Paths.ValidateName(name);
   // Duplicates are detected case-insensitively, so "A.dll" and "a.dll" clash.
   if (!seen.Add(name)) throw new InvalidDataException("Tekrarlanan güncelleme dosyası.");
   catalog.Files.Add(new Entry { Name = name, Size = size, Hash = p[0] });
  }
  // Walks each name's ancestor prefixes. For example, listing both "pack/a" and "pack/a/b" fails,
  // because "pack/a" would have to be both a file and a folder.
  foreach (string name in seen) {
   int slash = name.LastIndexOf('/'); while (slash > 0) { if (seen.Contains(name.Substring(0, slash))) throw new InvalidDataException("Dosya/klasör çakışması."); slash = name.LastIndexOf('/', slash - 1); }
  }
  // Both modes need the pack index, manifest, signature and policy files; full catalogs also need
  // root.eix and root.epk.
  IEnumerable<string> required = catalog.PatchOnly ? new []{"pack/index","pack/manifest.txt","pack/manifest.sig","pack/format.policy"} : new []{"pack/index","pack/manifest.txt","pack/manifest.sig","pack/format.policy","pack/root.eix","pack/root.epk"};
  if (!required.All(seen.Contains)) throw new InvalidDataException("Gerekli oyun dosyaları listede yok.");
  // A full catalog needs a root client exe or bin. In either mode, a folder may not list both the
  // exe and the bin.
  if ((!catalog.PatchOnly && !seen.Contains("metin2client.exe") && !seen.Contains("metin2client.bin")) || (seen.Contains("metin2client.exe") && seen.Contains("metin2client.bin")) || (seen.Contains("x64/metin2client.exe") && seen.Contains("x64/metin2client.bin"))) throw new InvalidDataException("Güncellemenin oyun giriş dosyası eksik veya belirsiz.");
  // In patch catalogs, every pack .eix needs its .epk sibling and every .epk needs its .eix. The
  // lookup is case-insensitive.
  if (catalog.PatchOnly) foreach (string name in seen) { string lower = name.ToLowerInvariant(); if (lower.StartsWith("pack/") && (lower.EndsWith(".eix") || lower.EndsWith(".epk")) && !seen.Contains(name.Substring(0, name.Length - 4) + (lower.EndsWith(".eix") ? ".epk" : ".eix"))) throw new InvalidDataException("Seçili packin EIX/EPK çifti eksik."); }
  return catalog;
 }
}

public static class Paths {
 internal const string SignedGuard32 = "gardania/gardaniaguard.dll";
 /// <summary>
 /// Exact extra paths that are allowed, compared case-insensitively after lowercasing.
 /// </summary>
 private static readonly HashSet<string> GuardPublicFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
  "gamepixel/operator-ca.pem", "gamepixel/build_id.txt", "gamepixel/gamepixel.cdb", "gamepixel/gamepixel.scdb",
  "gamepixel/gamepixel_game.dat", "gamepixel/gamepixel_game.fdb", "gamepixel/gamepixel_game.key",
  SignedGuard32, "platinum/bear.gif"
 };
 /// <summary>
 /// Reserved device names are tested on the part before the first dot, so "nul.txt" and "com1.x"
 /// fail. After that, names under pack/, lib/, dlls/ or miles/ are allowed at any depth. Other
 /// names must sit at the root and be a client, config.exe, locale_list.txt, or a .dll, .pyd or
 /// .zip. For example, "data/x.txt" is rejected.
 /// </summary>
 public static void ValidateName(string name) {
  if (string.IsNullOrEmpty(name) || name.Length >= 220 || !Regex.IsMatch(name, @"^[a-zA-Z0-9_./-]+$")) throw new InvalidDataException("Geçersiz dosya yolu.");
  foreach (string part in name.Split('/')) if (part == "" || part == "." || part == ".." || part.EndsWith(".") || Regex.IsMatch(part.Split('.')[0], @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase)) throw new InvalidDataException("Güvensiz dosya yolu.");
  string n = name.ToLowerInvariant();
  if (GuardPublicFiles.Contains(n) || GameTargets.IsRuntime64(n) || n.StartsWith("pack/") || n.StartsWith("lib/") || n.StartsWith("dlls/") || n.StartsWith("miles/")) return;
  if (n.Contains('/') || (n != "metin2client.exe" && n != "metin2client.bin" && n != "config.exe" && n != "locale_list.txt" && !n.EndsWith(".dll") && !n.EndsWith(".pyd") && !n.EndsWith(".zip"))) throw new InvalidDataException("Güncelleme oyun dosyaları dışına yazamaz.");
 }
 /// <summary>
 /// Resolves the path inside the root, then rejects a reparse point on the path or any of its
 /// ancestors.
 /// </summary>
 public static string Safe(string root, string relative) { string full=ResolveInside(root,relative); CheckLinks(full); return full; }
 internal static string ResolveInside(string root,string relative) {
  // Rewrites lib/userdict.* to UserDict with a lowercase extension. For example,
  // "lib/userdict.PYC" becomes "lib/UserDict.pyc".
  if (Regex.IsMatch(relative,@"^(lib|x64/lib)/userdict\.(py|pyc|pyo)$",RegexOptions.IgnoreCase)) relative=relative.Substring(0,relative.LastIndexOf('/')+1)+"UserDict"+Path.GetExtension(relative).ToLowerInvariant();
  string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
  string full=Path.GetFullPath(Path.Combine(rootFull,relative.Replace('/',Path.DirectorySeparatorChar)));
  // Comparing against the root plus a separator rejects the root itself and sibling folders such
  // as "C:\game2" for the root "C:\game".
  if (!full.StartsWith(rootFull+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dosya oyun klasörünün dışında.");
  return full;
 }
 /// <summary>
 /// Walks up to the drive root, where GetDirectoryName returns null. Components that do not exist
 /// are skipped, and any reparse point throws.
 /// </summary>
 public static void CheckLinks(string path) { for (string p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) try { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Bağlantı/bulut dosyası kullanılamaz: " + p); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } }
 public static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
 /// <summary>
 /// Hashes in 256 KB chunks and checks for cancellation before each read. The result has the same
 /// lowercase hex format as Hash.
 /// </summary>
 public static string HashFile(string path, CancellationToken token = default(CancellationToken)) {
  using (FileStream f = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) {
   byte[] buffer = new byte[256 * 1024];
   while (true) {
    token.ThrowIfCancellationRequested();
    int read = f.Read(buffer, 0, buffer.Length);
    if (read == 0) break;
    sha.TransformBlock(buffer, 0, read, buffer, 0);
   }
   sha.TransformFinalBlock(new byte[0], 0, 0);
   return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
  }
 }
 public static bool Matches(string path, Entry entry, CancellationToken token = default(CancellationToken)) {
  token.ThrowIfCancellationRequested();
  // The size check comes first, so a size mismatch skips hashing. The hash comparison is
  // case-sensitive, and both sides are lowercase.
  return File.Exists(path) && new FileInfo(path).Length == entry.Size && HashFile(path,token)==entry.Hash;
 }
 public static void Atomic(string path, byte[] data) {
  CheckLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
  // The temp file sits next to the target, so Replace or Move stays on the same volume. The Guid
  // keeps concurrent writers apart.
  string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try { using (FileStream f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(data, 0, data.Length); f.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
  finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 /// <summary>
 /// Same temp-then-swap sequence as Atomic, but the data is streamed from a source file.
 /// </summary>
 public static void ReplaceCopy(string source, string target) {
  CheckLinks(source); CheckLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
  string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try { using (FileStream input = File.OpenRead(source), output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); } if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
  finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 public static void DeleteWorkDirectory(string root, string path) {
  // The path must be strictly inside the root. Each entry is checked for reparse points before it
  // is deleted or recursed into, so a junction throws instead of being followed.
  string full = Path.GetFullPath(path); if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Geçersiz temizlik yolu.");
  CheckLinks(full); if (!Directory.Exists(full)) return; foreach (string item in Directory.EnumerateFileSystemEntries(full)) { CheckLinks(item); if (Directory.Exists(item)) DeleteWorkDirectory(root, item); else File.Delete(item); } Directory.Delete(full);
 }
}

/// <summary>
/// Persists name-to-stamp records so later runs can skip hashing files whose size and UTC write and
/// creation times have not changed.
/// </summary>
internal sealed class FileVerificationCache {
 private sealed class Stamp { public string Hash; public long Size, Written, Created; }
 private readonly string root, file;
 private readonly Dictionary<string, Stamp> records = new Dictionary<string, Stamp>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// A missing file, one over 8 MB, or a wrong header leaves the cache empty. Any malformed line
 /// clears every record that was already loaded.
 /// </summary>
 public FileVerificationCache(string root, string file) {
  this.root = root; this.file = file;
  if (!File.Exists(file)) return;
  try {
   if (new FileInfo(file).Length > 8*1024*1024) return;
   string[] lines = File.ReadAllLines(file);
   if (lines.Length == 0 || lines.Length > 20001 || lines[0] != "DX9-VERIFIED-1") return;
   foreach (string line in lines.Skip(1)) {
    string[] parts = line.Split(' ');
    long size, written, created;
    if (parts.Length != 5 || !Regex.IsMatch(parts[0], "^[0-9a-f]{64}$") || !long.TryParse(parts[1], out size) || size < 0 || !long.TryParse(parts[2], out written) || written < 0 || !long.TryParse(parts[3], out created) || created < 0) throw new FormatException();
    string name = Encoding.UTF8.GetString(Convert.FromBase64String(parts[4]));
    Paths.ValidateName(name); if (records.ContainsKey(name)) throw new FormatException();
    records.Add(name, new Stamp { Hash = parts[0], Size = size, Written = written, Created = created });
   }
  } catch (Exception ex) when (ex is IOException || ex is FormatException || ex is InvalidDataException || ex is UnauthorizedAccessException) { records.Clear(); }
 }
 /// <summary>
 /// The stamp takes the catalog's expected hash rather than a computed one. Matches stores a stamp
 /// only after the real hash agrees.
 /// </summary>
 private static Stamp Snapshot(string path, Entry entry) {
  FileInfo info = new FileInfo(path); if (!info.Exists) return null;
  if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Bağlantı/bulut dosyası kullanılamaz: " + path);
  return new Stamp { Hash = entry.Hash, Size = info.Length, Written = info.LastWriteTimeUtc.Ticks, Created = info.CreationTimeUtc.Ticks };
 }
 private static bool Same(Stamp a, Stamp b) { return a != null && b != null && a.Hash == b.Hash && a.Size == b.Size && a.Written == b.Written && a.Created == b.Created; }
 /// <summary>
 /// Checks each directory's links once when callers share checkedDirectories. A missing file or
 /// wrong size drops the record. An unforced call with an identical cached stamp returns true
 /// without hashing. Otherwise onContentCheck runs, the file is hashed, and its metadata is
 /// snapshotted again. A change during hashing throws, and only a stable match is recorded.
 /// </summary>
 public bool Matches(Entry entry, CancellationToken token, bool force, HashSet<string> checkedDirectories = null, Action onContentCheck = null) {
  token.ThrowIfCancellationRequested();
  string path = Paths.ResolveInside(root, entry.Name), directory = Path.GetDirectoryName(path);
  if (checkedDirectories == null || checkedDirectories.Add(directory)) Paths.CheckLinks(directory);
  Stamp before = Snapshot(path, entry);
  if (before == null || before.Size != entry.Size) { records.Remove(entry.Name); return false; }
  Stamp cached; if (!force && records.TryGetValue(entry.Name, out cached) && Same(before, cached)) return true;
  records.Remove(entry.Name);
  if (onContentCheck != null) onContentCheck();
  Paths.CheckLinks(path);
  if (!Paths.Matches(path, entry, token)) return false;
  Stamp after = Snapshot(path, entry); if (!Same(before, after)) throw new IOException("Kontrol sırasında dosya değişti: " + entry.Name); records[entry.Name] = after; return true;
 }
 /// <summary>
 /// Every catalog entry needs a record with the same hash and size, so Matches must succeed for
 /// each entry first. Patch catalogs cover only part of the install, so they also keep other
 /// records when there are at most 20000.
 /// </summary>
 public void Save(Catalog catalog) {
  StringBuilder text = new StringBuilder("DX9-VERIFIED-1\n"); HashSet<string> required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach (Entry entry in catalog.Files) {
   Stamp stamp; if (!records.TryGetValue(entry.Name, out stamp) || stamp.Hash != entry.Hash || stamp.Size != entry.Size) throw new IOException("Dosya kontrol kaydı tamamlanamadı: " + entry.Name);
   required.Add(entry.Name); AppendStamp(text, entry.Name, stamp);
  }
  if (catalog.PatchOnly && records.Count <= 20000) foreach (KeyValuePair<string, Stamp> pair in records) if (!required.Contains(pair.Key)) AppendStamp(text, pair.Key, pair.Value);
  Paths.Atomic(file, Encoding.UTF8.GetBytes(text.ToString()));
 }
 /// <summary>
 /// Writes one "hash size written created base64name" line, the same format the constructor parses.
 /// </summary>
 private static void AppendStamp(StringBuilder text, string name, Stamp stamp) { text.Append(stamp.Hash).Append(' ').Append(stamp.Size).Append(' ').Append(stamp.Written).Append(' ').Append(stamp.Created).Append(' ').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(name))).Append('\n'); }
}
}
