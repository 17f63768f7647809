/*
 * Updates a game client installation from a signed release catalog served over HTTP. Fetch
 * downloads the remote catalog and weighs it against the last accepted catalog in the work
 * directory and the bundled baseline in the install root, and it may return the baseline when the
 * server is older. Update first rolls back any interrupted install, then compares local files with
 * the catalog through a verification cache. It downloads each differing entry into a resumable
 * hash-named part file and installs the batch. Install runs as a transaction: it backs up every
 * path it will touch, writes a plan, copies files in, deletes obsolete ones, verifies, writes the
 * catalogs and a committed marker. Recover rolls back any transaction that lacks that marker and
 * retires the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalveTia;

/// <summary>
/// Holds the normalized install root, a work directory inside it, the key for checking catalogs and
/// a shared HttpClient; the batch counters are instance fields, so two Update calls running at once
/// on one instance would mix their progress figures.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// Name of the baseline catalog in the install root; ReadPlan exempts exactly this name from
    /// name validation because Install adds it to the plan itself.
    /// </summary>
    public const string LocalRelease = "client.release";
    readonly string root;
    readonly string work;
    /// <summary>
    /// Passed to Catalog.Read for every catalog, whether it comes from the server, the baseline,
    /// the accepted copy or a transaction backup.
    /// </summary>
    readonly System.Security.Cryptography.RSAParameters key;
    readonly HttpClient http;
    /// <summary>
    /// Sum of entry sizes in the current download batch; set by Update and read by Download when it
    /// reports Transfer.
    /// </summary>
    long batchTotal;
    /// <summary>
    /// Bytes of entries already finished in this batch; Download adds its running count to this to
    /// report overall progress.
    /// </summary>
    long batchDone;
    int batchIndex;
    int batchCount;
    /// <summary>
    /// Defaults to a no-op so every call site can invoke it without a null check; the percent is 0
    /// to 100.
    /// </summary>
    public Action<string, double> Progress = (message, percent) => { };
    /// <summary>
    /// Receives entry name, batch bytes done, batch total, entry index, entry count and bytes per
    /// second.
    /// </summary>
    public Action<string, long, long, int, int, double> Transfer = (name, done, total, index, count, speed) => { };
    /// <summary>
    /// Update reports "check", "download", "install" and "complete" in that order, or jumps from
    /// "check" to "complete" when nothing changed.
    /// </summary>
    public Action<string> Phase = phase => { };
    /// <summary>
    /// Wait between download retries in Update.
    /// </summary>
    public TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Applies to each single read separately, not to a whole download.
    /// </summary>
    public TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(30);
    public TimeSpan HeaderTimeout = TimeSpan.FromSeconds(30);
    public bool UsingLocalRelease { get; private set; }
    /// <summary>
    /// Hooks run after each installed file index, after the baseline is written, and between moving
    /// the transaction to cleanup and deleting it.
    /// </summary>
    public Action<int>? AfterInstallFile;
    public Action? AfterInstallBaseline;
    public Action? AfterRetireTransaction;
    public Engine(string root, System.Security.Cryptography.RSAParameters key, HttpClient http)
    {
        // Normalized once so later Paths.Safe joins work from one absolute root.
        this.root = Path.GetFullPath(root);
        this.key = key;
        this.http = http;
        // Links in the root are checked before the work directory is created beneath it.
        Paths.CheckLinks(root);
        this.work = Paths.Safe(root, ".dx9update");
        Directory.CreateDirectory(work);
    }

    /// <summary>
    /// FileShare.None makes a second open fail while the returned handle is held; OpenOrCreate
    /// keeps the file across runs.
    /// </summary>
    public FileStream Lock() =>
        new(Paths.Safe(work, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken token)
    {
        // Asks for uncompressed bodies; Fetch and Download reject any other content encoding, so
        // sizes and hashes match raw bytes.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Only the headers are timed here, because ResponseHeadersRead returns once headers
        // arrive; body reads get their own idle limit in ReadNetwork.
        timeout.CancelAfter(HeaderTimeout);
        try { return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token); }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested) {
            throw new TransferInterruptedException("Dosya sunucusu ilk yanıtı zamanında vermedi.", ex);
        }
    }

    /// <summary>
    /// Returns the byte count of one read, 0 at end of stream, with a fresh idle timer for each
    /// call.
    /// </summary>
    async Task<int> ReadNetwork(Stream stream, byte[] buffer, CancellationToken token)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(ReadIdleTimeout);
        // Disposing the stream on timeout ends a pending read with an exception even when the read
        // does not observe the token.
        using var close = idle.Token.Register(() => stream.Dispose());
        try { return await stream.ReadAsync(buffer, 0, buffer.Length, idle.Token); }
        catch (Exception ex) when (idle.IsCancellationRequested &&
            (ex is IOException or OperationCanceledException or ObjectDisposedException)) {
            // If the caller cancelled, this throws OperationCanceledException; only a real idle
            // timeout reaches the next line.
            token.ThrowIfCancellationRequested();
            throw new TransferInterruptedException("Sunucudan veri gelmiyor. Yeniden kontrol ederek indirmeye devam edebilirsin.", ex);
        }
        catch (IOException ex) { throw new TransferInterruptedException("İndirme bağlantısı kesildi.", ex); }
    }

    FileVerificationCache VerificationCache() =>
        new(root, Paths.Safe(work, "verified-files.txt"));

    /// <summary>
    /// Removes the saved verification record; it is called before full checks, recovery and
    /// installs, so no later check relies on earlier results.
    /// </summary>
    void InvalidateVerificationCache()
    {
        string path = Paths.Safe(work, "verified-files.txt");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Returns the catalog to install: normally the fetched one, or the local baseline when the
    /// server offers an older release and the baseline files still match.
    /// </summary>
    public async Task<Catalog> Fetch(Uri server, CancellationToken token, bool fullCheck = false)
    {
        UsingLocalRelease = false;
        token.ThrowIfCancellationRequested();
        if (server.Scheme is not "https" and not "http" || !server.AbsoluteUri.EndsWith("/") ||
            server.UserInfo != "" || server.Query != "" || server.Fragment != "")
            throw new IOException("Güncelleme adresi geçersiz.");
        Progress("Güncelleme kontrol ediliyor…", 0);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "latest.dx9"));
        // No-cache and no-store ask intermediaries not to serve a stale catalog.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        using var response = await Send(request, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidDataException("Güncelleme listesi bulunamadı. Yayıncı latest.dx9 dosyasını güncelleme adresine yüklemeli.");
        response.EnsureSuccessStatusCode();
        // 8_388_608 bytes is 8 MiB; a missing Content-Length passes this check, so the read loop
        // enforces the same cap.
        if (response.Content.Headers.ContentEncoding.Any(e => e != "identity") ||
            (response.Content.Headers.ContentLength > 8_388_608))
            throw new InvalidDataException("Sunucu güncelleme listesini desteklenmeyen biçimde gönderdi.");
        using var input = await response.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        var bytes = new byte[65536]; int n;
        while ((n = await ReadNetwork(input, bytes, token)) > 0) {
            // Checked before each write, so the buffer never grows past 8 MiB.
            if (buffer.Length + n > 8_388_608) throw new IOException("Güncelleme listesi çok büyük.");
            buffer.Write(bytes, 0, n);
        }
        Catalog fetched = Catalog.Read(buffer.ToArray(), key);
        string localPath = Paths.Safe(root, LocalRelease);
        Catalog? baseline = File.Exists(localPath) ? ReadLocalCatalog(localPath, token) : null;
        // The baseline must be a full file list, because Obsolete and this fallback treat it as
        // the complete installation.
        if (baseline?.PatchOnly == true) throw new IOException("Yerel dağıtım kaydı tam dosya listesi içermeli.");
        string acceptedPath = Paths.Safe(work, "accepted.dx9");
        Catalog? accepted = File.Exists(acceptedPath) ? ReadLocalCatalog(acceptedPath, token) : null;
        // A version number may not be reused for different envelope bytes, so a changed release
        // under an accepted number is refused.
        if (accepted?.Version == fetched.Version && !fetched.Envelope.SequenceEqual(accepted.Envelope))
            throw new IOException("Sunucu eski veya aynı numarayla değiştirilmiş bir sürüm gönderdi.");

        // An older server release cannot overwrite a newer local installation.
        // The bundled baseline authorizes the installed version.
        if (baseline != null) {
            // The same rule is applied against the baseline, for both the fetched and the accepted
            // catalog.
            if (fetched.Version == baseline.Version && !fetched.Envelope.SequenceEqual(baseline.Envelope) ||
                accepted?.Version == baseline.Version && !accepted.Envelope.SequenceEqual(baseline.Envelope))
                throw new IOException("Yerel dağıtım ile aynı numaralı sürümün içeriği uyuşmuyor.");
            if (fetched.Version < baseline.Version && (accepted == null || accepted.Version <= baseline.Version)) {
                if (fullCheck) InvalidateVerificationCache();
                var localCache = VerificationCache();
                // Runs on the thread pool; a count of zero means every baseline entry matched.
                bool current = await Task.Run(() => CheckFiles(baseline, localCache, token, fullCheck).Count == 0, token);
                if (!current) throw new IOException(
                    "Sunucu kurulu sürümden eski ve yerel dağıtım dosyaları eksik veya değişmiş. Temiz dağıtımı yeniden kurun.");
                token.ThrowIfCancellationRequested();
                // Saved only after the check succeeded and cancellation was checked once more.
                localCache.Save(baseline);
                UsingLocalRelease = true;
                return baseline;
            }
        }
        // Refuses a server release older than the last accepted one, so an install cannot be
        // rolled back through the server.
        if (accepted != null && fetched.Version < accepted.Version)
            throw new IOException("Sunucu eski veya aynı numarayla değiştirilmiş bir sürüm gönderdi.");
        token.ThrowIfCancellationRequested();
        return fetched;
    }

    /// <summary>
    /// Reads a catalog of 1 byte to 8 MiB in 64 KiB chunks, checking cancellation between chunks;
    /// the int cast is within range because of the size cap.
    /// </summary>
    Catalog ReadLocalCatalog(string path, CancellationToken token)
    {
        using var input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length < 1 || input.Length > 8_388_608) throw new IOException("Yerel sürüm kaydı boyutu geçersiz.");
        var data = new byte[(int)input.Length];
        int offset = 0;
        while (offset < data.Length) {
            token.ThrowIfCancellationRequested();
            int read = input.Read(data, offset, Math.Min(65536, data.Length - offset));
            // A zero read before the buffer is full means the file shrank while being read.
            if (read == 0) throw new IOException("Yerel sürüm kaydı eksik.");
            offset += read;
        }
        token.ThrowIfCancellationRequested();
        return Catalog.Read(data, key);
    }

    /// <summary>
    /// Hashes each listed file through Paths.Matches and stops at the first mismatch; an empty
    /// catalog returns true with no progress calls. Example: entry 3 of 4 reports 75 percent.
    /// </summary>
    public bool Verify(Catalog catalog, CancellationToken token = default)
    {
        for (int i = 0; i < catalog.Files.Count; i++) {
            Progress("Dosyalar kontrol ediliyor · " + (i + 1) + "/" + catalog.Files.Count,
                100.0 * (i + 1) / catalog.Files.Count);
            var entry = catalog.Files[i];
            if (!Paths.Matches(Paths.Safe(root, entry.Name), entry, token)) return false;
        }
        return true;
    }

    /// <summary>
    /// Downloads one entry to a part file named by its hash, resuming from the bytes already on
    /// disk, and verifies it before returning.
    /// </summary>
    public async Task Download(Uri server, Entry entry, CancellationToken token)
    {
        string dir = Paths.Safe(work, "downloads");
        Directory.CreateDirectory(dir);
        string file = Paths.Safe(dir, entry.Hash + ".part");
        // A part file that already matches needs no request.
        if (Paths.Matches(file, entry, token)) return;
        long offset = File.Exists(file) ? new FileInfo(file).Length : 0;
        // A full-size part file that failed the match above is corrupt, so the download restarts;
        // for example, 1000 of 1000 bytes with a wrong hash is deleted.
        if (offset >= entry.Size) { File.Delete(file); offset = 0; }
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "chunks/" + entry.Hash + ".bin"));
        // Open-ended range from the current length to the end of the file.
        if (offset > 0) request.Headers.Range = new(offset, null);
        using var response = await Send(request, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidDataException("Yayın dosyası sunucuda bulunamadı: " + entry.Name +
                ". files klasörünün yüklenmesi tamamlanmalı.");
        // Timeouts, throttling and server errors are thrown as retryable; every other failure
        // status below is final.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestTimeout ||
            (int)response.StatusCode == 429 || (int)response.StatusCode >= 500)
            throw new TransferInterruptedException("Dosya sunucusu geçici olarak yanıt veremiyor.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidDataException("Dosya sunucusu isteği reddetti (HTTP " + (int)response.StatusCode + ").");
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
        {
            // A partial response must continue exactly where the file ends: with offset 400 and
            // size 1000, the range must be bytes 400-999/1000.
            var range = response.Content.Headers.ContentRange;
            if (range?.Unit != "bytes" || range.From != offset || range.Length != entry.Size ||
                range.To != entry.Size - 1)
                throw new IOException("İndirme devam bilgisi geçersiz.");
        }
        else if (response.StatusCode == System.Net.HttpStatusCode.OK) offset = 0;
        else throw new IOException("İndirme yanıtı geçersiz.");
        if (response.Content.Headers.ContentEncoding.Any(e => e != "identity"))
            throw new InvalidDataException("Sunucu dosyayı sıkıştırarak gönderiyor. files için HTTP sıkıştırması kapatılmalı.");
        // The advertised length must equal the remaining bytes, here size minus offset.
        if (response.Content.Headers.ContentLength.HasValue &&
            response.Content.Headers.ContentLength != entry.Size - offset)
            throw new InvalidDataException("Sunucudaki dosya boyutu imzalı listeyle eşleşmiyor: " + entry.Name);
        using var input = await response.Content.ReadAsStreamAsync();
        using (var output = new FileStream(file,
            offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 65536, true))
        {
            var buffer = new byte[65536]; long total = offset;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            int n;
            while ((n = await ReadNetwork(input, buffer, token)) > 0)
            {
                // Stops before writing anything past the signed size.
                if (total + n > entry.Size) throw new IOException("İndirilen dosya beklenenden büyük.");
                await output.WriteAsync(buffer, 0, n, token);
                total += n;
                // A zero-size entry reports 100 percent instead of dividing by zero.
                Progress("İndiriliyor · " + entry.Name + " · " + (total / 1024.0 / 1024.0).ToString("0.0") + " MB",
                    entry.Size == 0 ? 100 : total * 100.0 / entry.Size);
                // Speed counts only bytes from this response, over at least one millisecond.
                Transfer(entry.Name, batchDone + total, batchTotal, batchIndex, batchCount,
                    (total - offset) / Math.Max(0.001, timer.Elapsed.TotalSeconds));
            }
            // Flushing to disk before the size and hash checks means the checks read what is
            // actually stored.
            output.Flush(true);
        }
        // A short file is kept and reported as retryable, so the next attempt resumes from its
        // length.
        if (new FileInfo(file).Length < entry.Size)
            throw new TransferInterruptedException("İndirme yarım kaldı. Yeniden kontrol ederek devam edebilirsin.");
        // A wrong hash deletes the part file, so the next attempt starts from zero.
        if (!Paths.Matches(file, entry, token)) { File.Delete(file); throw new IOException("İndirilen dosya doğrulanamadı. Yeniden kontrol et."); }
    }

    /// <summary>
    /// Picks the executable path: the configured names must come from GameTargets.Names, the first
    /// two for 32-bit and the rest for 64-bit. "x64" requires 64-bit Windows; "auto" picks 64-bit
    /// only if such an entry is listed or the file exists; any other preference picks 32-bit.
    /// </summary>
    public string GameExecutable(Catalog catalog, string configured = "metin2client.exe",
        string preference = "x86", bool? is64OperatingSystem = null,
        string configured64 = "x64/metin2client.exe")
    {
        if (!GameTargets.Names.Take(2).Contains(configured) ||
            !GameTargets.Names.Skip(2).Contains(configured64))
            throw new IOException("Oyun giriş dosyası geçersiz.");
        bool is64 = is64OperatingSystem ?? Environment.Is64BitOperatingSystem;
        if (preference == "x64" && !is64) throw new IOException("64 bit client için 64 bit Windows gerekir.");
        Entry? x64File = catalog.Files.FirstOrDefault(e => GameTargets.Names.Skip(2).Contains(
            e.Name, StringComparer.OrdinalIgnoreCase));
        bool use64 = preference == "x64" || (preference == "auto" && is64 &&
            (x64File != null || File.Exists(Paths.Safe(root, configured64))));
        // A catalog entry's name wins over the configured name; the result is lowercased before
        // joining to the root.
        Entry? listedFile = use64 ? x64File : catalog.Files.FirstOrDefault(e => GameTargets.Names.Take(2).Contains(
            e.Name, StringComparer.OrdinalIgnoreCase));
        string name = (listedFile?.Name ?? (use64 ? configured64 : configured)).ToLowerInvariant();
        return Paths.Safe(root, name);
    }

    public int BackupExtraPacks(Catalog catalog, CancellationToken token = default)
    {
        return PackCleanup.Run(root, catalog, key, token);
    }

    /// <summary>
    /// Returns the entries whose files differ from the catalog; the directory set is shared by all
    /// entries of one run.
    /// </summary>
    List<Entry> CheckFiles(Catalog catalog, FileVerificationCache cache, CancellationToken token,
        bool fullCheck)
    {
        var changes = new List<Entry>();
        var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int trackedChecks = 0;
        // Without a full check, progress counts content checks that the cache reports; a full
        // check reports position in the list instead.
        Action? progress = fullCheck ? null : () => Progress("Dosya içeriği doğrulanıyor · " + ++trackedChecks, 0);
        for (int i = 0; i < catalog.Files.Count; i++) {
            token.ThrowIfCancellationRequested();
            if (fullCheck) Progress("Dosyalar kontrol ediliyor · " + (i + 1) + "/" + catalog.Files.Count,
                100.0 * (i + 1) / catalog.Files.Count);
            if (!cache.Matches(catalog.Files[i], token, fullCheck, checkedDirectories, progress))
                changes.Add(catalog.Files[i]);
        }
        return changes;
    }

    /// <summary>
    /// Runs recovery, checks files, downloads changes with retries, then installs; the "check"
    /// phase can end early when everything already matches.
    /// </summary>
    public async Task Update(Uri server, Catalog catalog, CancellationToken token, bool fullCheck = false)
    {
        Phase("check");
        // An interrupted earlier install is rolled back before any file is compared.
        await Task.Run(Recover, token);
        if (fullCheck) InvalidateVerificationCache();
        // Patch-only content is a supplement to the foundation; do not allow it
        // to create a seemingly installed client when game files are missing.
        bool hasLauncher = catalog.Files.Any(entry =>
            entry.Name.Equals("metin2client.exe", StringComparison.OrdinalIgnoreCase) ||
            entry.Name.Equals("metin2client.bin", StringComparison.OrdinalIgnoreCase));
        if (catalog.PatchOnly && !hasLauncher &&
            !File.Exists(Paths.Safe(root, "metin2client.exe")) && !File.Exists(Paths.Safe(root, "metin2client.bin")))
            throw new IOException("Oyun giriş dosyası yok ve yayına eklenmemiş. Yayına oyun EXE/BIN dosyasını da dahil edin.");
        var cache = VerificationCache();
        var changes = await Task.Run(() => CheckFiles(catalog, cache, token, fullCheck), token);
        token.ThrowIfCancellationRequested();
        string accepted = Paths.Safe(work, "accepted.dx9");
        string installed = Paths.Safe(root, LocalRelease);
        // Skips installing only when no file differs, nothing is obsolete, the accepted catalog is
        // this one, and for full catalogs the baseline file is too; otherwise Install runs even
        // with no changed files, to write the catalogs.
        if (changes.Count == 0 && Obsolete(catalog).Count == 0 &&
            File.Exists(accepted) && ReadLocalCatalog(accepted, token).Envelope.SequenceEqual(catalog.Envelope) &&
            (catalog.PatchOnly || (File.Exists(installed) && ReadLocalCatalog(installed, token).Envelope.SequenceEqual(catalog.Envelope)))) {
            cache.Save(catalog);
            Phase("complete");
            return;
        }
        // Disk space is checked before downloading, not only at install time.
        CheckSpace(changes, Obsolete(catalog));
        // Resets the shared counters that Download reads for Transfer.
        batchTotal = changes.Sum(e => e.Size); batchDone = 0; batchIndex = 0; batchCount = changes.Count;
        Phase("download");
        foreach (var entry in changes)
        {
            batchIndex++;
            // Attempts 0 and 1 are retried after a delay; a third failure, or any other exception
            // type, propagates.
            int attempt = 0; while (true) {
                token.ThrowIfCancellationRequested();
                try { await Download(server, entry, token); break; }
                catch (Exception ex) when (attempt < 2 && !token.IsCancellationRequested &&
                    ex is HttpRequestException or TaskCanceledException or TransferInterruptedException) {
                    Progress("Bağlantı yeniden deneniyor · " + (attempt + 1) + "/2", 0);
                    await Task.Delay(RetryDelay, token);
                }
                attempt++;
            }
            // Counts the whole entry as done even when it was already complete on disk.
            batchDone += entry.Size;
            Transfer(entry.Name, batchDone, batchTotal, batchIndex, batchCount, 0);
        }
        token.ThrowIfCancellationRequested();
        Phase("install");
        // No token is passed, and Install takes none, so the install step runs to completion or
        // rollback once started.
        await Task.Run(() => Install(catalog, changes, cache));
        cache.Save(catalog);
        Phase("complete");
    }

    /// <summary>
    /// Names listed in the accepted catalog or the baseline but not in the new catalog, compared
    /// case-insensitively; a patch-only catalog removes nothing, and legacy player data and one
    /// fixed file are kept.
    /// </summary>
    List<string> Obsolete(Catalog catalog)
    {
        if (catalog.PatchOnly) return new();
        var oldEntries = new List<Entry>();
        string acceptedPath = Paths.Safe(work, "accepted.dx9");
        if (File.Exists(acceptedPath)) oldEntries.AddRange(ReadLocalCatalog(acceptedPath, CancellationToken.None).Files);
        string localPath = Paths.Safe(root, LocalRelease);
        if (File.Exists(localPath)) {
            Catalog local = ReadLocalCatalog(localPath, CancellationToken.None);
            if (local.PatchOnly) throw new IOException("Yerel dağıtım kaydı tam dosya listesi içermeli.");
            oldEntries.AddRange(local.Files);
        }
        var current = new HashSet<string>(catalog.Files.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
        return oldEntries.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => !current.Contains(name) && !PackCleanup.IsLegacyPlayerData(root, name) &&
                !name.Equals("gamepixel/gamepixel.scdb", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Requires 64 MiB, plus the bytes still to download, plus every existing file to be backed up,
    /// plus the largest single file. Example: 100 MB change with 40 MB resumed, replacing a 90 MB
    /// file, needs 64+60+90+100 = 314 MB.
    /// </summary>
    void CheckSpace(List<Entry> changes, List<string> obsolete)
    {
        long needed = 64L * 1024 * 1024; // Windows write-time reserve and file-system overhead.
        long largestReplacement = 0;
        foreach (var change in changes)
        {
            string part = Paths.Safe(work, "downloads/" + change.Hash + ".part");
            long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
            needed += change.Size - Math.Min(resume, change.Size);
            largestReplacement = Math.Max(largestReplacement, change.Size);
        }
        foreach (string name in changes.Select(e => e.Name).Concat(obsolete))
        {
            string current = Paths.Safe(root, name);
            if (!File.Exists(current)) continue;
            // The rollback copy and a staged replacement can briefly coexist.
            long length = new FileInfo(current).Length;
            needed += length;
            largestReplacement = Math.Max(largestReplacement, length);
        }
        needed += largestReplacement;
        // Free space is read for the drive that holds the install root.
        string driveRoot = Path.GetPathRoot(root)!;
        if (new DriveInfo(driveRoot).AvailableFreeSpace < needed)
            throw new IOException("Güncelleme ve geri dönüş yedeği için yeterli boş disk alanı yok. En az " +
                (needed / 1048576 + 1) + " MB boşalt.");
    }

    /// <summary>
    /// One plan line: the prior hash and size of a path, with hash "-" meaning the path did not
    /// exist before the install.
    /// </summary>
    sealed class Original { public string Name; public string Hash; public long Size; }

    /// <summary>
    /// Parses lines of hash, size and Base64 UTF-8 name; the hash must be 64 lowercase hex digits
    /// or "-", the size from 0 to int.MaxValue, and each name may appear once.
    /// </summary>
    List<Original> ReadPlan(string transaction)
    {
        var result = new List<Original>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(Paths.Safe(transaction, "plan")))
        {
            string[] parts = line.Split(' ');
            if (parts.Length != 3 || !long.TryParse(parts[1], out long length) || length < 0 || length > int.MaxValue ||
                (parts[0] != "-" && !Regex.IsMatch(parts[0], "^[0-9a-f]{64}$")))
                throw new IOException("Kurtarma kaydı bozuk.");
            string name = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
            if (name != LocalRelease) Paths.ValidateName(name);
            if (!seen.Add(name)) throw new IOException("Kurtarma kaydı tekrarlı.");
            result.Add(new Original { Name = name, Hash = parts[0], Size = length });
        }
        return result;
    }

    /// <summary>
    /// Finishes any earlier cleanup, then rolls back a transaction that has a plan but no committed
    /// marker; a committed or planless transaction is retired without changes.
    /// </summary>
    public void Recover()
    {
        string cleanup = Paths.Safe(work, "cleanup");
        if (Directory.Exists(cleanup)) Paths.DeleteWorkDirectory(work, cleanup);

        string transaction = Paths.Safe(work, "transaction");
        if (!Directory.Exists(transaction)) return;
        Paths.CheckLinks(transaction);
        // Files are about to be restored, so cached verification results are dropped first.
        InvalidateVerificationCache();
        if (File.Exists(Paths.Safe(transaction, "plan")) && !File.Exists(Paths.Safe(transaction, "committed")))
        {
            Progress("Yarım kalan kurulum geri alınıyor…", 0);
            var original = ReadPlan(transaction);
            // The game is stopped only if a game file, not just the baseline record, is in the
            // plan.
            if (original.Any(record => record.Name != LocalRelease)) GameTargets.EnsureStopped(root);
            string markedCatalog = Paths.Safe(transaction, "previous.dx9");
            string acceptedCatalog = Paths.Safe(work, "accepted.dx9");
            // The saved previous catalog is checked with the key before any file changes; if
            // neither it nor the "none" marker exists, recovery stops with files untouched.
            if (File.Exists(markedCatalog)) Catalog.Read(File.ReadAllBytes(markedCatalog), key);
            else if (!File.Exists(Paths.Safe(transaction, "previous.none")))
                throw new IOException("Önceki sürümün kurtarma kaydı eksik; dosyalar değiştirilmedi.");
            for (int i = 0; i < original.Count; i++)
            {
                // Paths that did not exist before have no backup to check.
                if (original[i].Hash == "-") continue;
                if (!Paths.Matches(Paths.Safe(transaction, "backup/" + i), new Entry {
                    Hash = original[i].Hash, Size = original[i].Size
                })) throw new IOException("Kurtarma yedeği eksik veya bozuk; oyun başlatılmadı.");
            }
            // Every backup has been verified before anything is deleted.
            for (int i = 0; i < original.Count; i++)
            {
                string current = Paths.Safe(root, original[i].Name);
                // Files the install created are deleted.
                if (original[i].Hash == "-") { if (File.Exists(current)) File.Delete(current); continue; }
                // Files already equal to their backup are not copied again.
                if (Paths.Matches(current, new Entry { Hash = original[i].Hash, Size = original[i].Size })) continue;
                Paths.ReplaceCopy(Paths.Safe(transaction, "backup/" + i), current);
            }
            // Restores the prior accepted catalog, or deletes it when there was none before.
            if (File.Exists(markedCatalog)) {
                Catalog.Read(File.ReadAllBytes(markedCatalog), key);
                Paths.ReplaceCopy(markedCatalog, acceptedCatalog);
            }
            else if (File.Exists(acceptedCatalog)) File.Delete(acceptedCatalog);
        }
        // Renaming before deleting means an interrupted delete leaves "cleanup", which the next
        // Recover finishes instead of treating a half-deleted transaction as one to roll back.
        Directory.Move(transaction, cleanup);
        AfterRetireTransaction?.Invoke();
        Paths.DeleteWorkDirectory(work, cleanup);
    }

    /// <summary>
    /// Without a cache, post-install checking falls back to a full Verify.
    /// </summary>
    public void Install(Catalog catalog, List<Entry> changes) =>
        Install(catalog, changes, null);

    void Install(Catalog catalog, List<Entry> changes, FileVerificationCache? cache)
    {
        Recover();
        var obsolete = Obsolete(catalog);
        string accepted = Paths.Safe(work, "accepted.dx9");
        CheckSpace(changes, obsolete);
        // Every downloaded file is checked before anything in the root is touched.
        foreach (var entry in changes)
            if (!Paths.Matches(Paths.Safe(work, "downloads/" + entry.Hash + ".part"), entry))
                throw new IOException("Kurulum dosyası doğrulanamadı.");
        // Record the local distribution baseline with the accepted version.
        var paths = changes.Select(e => e.Name).Concat(obsolete).ToList();
        // The baseline file is backed up with the game files so a rollback restores it too.
        if (!catalog.PatchOnly) paths.Add(LocalRelease);
        if (changes.Count > 0 || obsolete.Count > 0) GameTargets.EnsureStopped(root);
        InvalidateVerificationCache();
        foreach (string name in paths.Distinct(StringComparer.OrdinalIgnoreCase)) {
            string file = Paths.Safe(root, name);
            if (!File.Exists(file)) continue;
            // An exclusive open that is closed at once fails early if another process holds a
            // file, before any backup is made.
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
        string transaction = Paths.Safe(work, "transaction");
        Directory.CreateDirectory(transaction);
        var plan = new StringBuilder();
        try
        {
            // Either the prior accepted catalog or a marker saying there was none must exist for
            // Recover to proceed.
            if (File.Exists(accepted)) Paths.ReplaceCopy(accepted, Paths.Safe(transaction, "previous.dx9"));
            else Paths.Atomic(Paths.Safe(transaction, "previous.none"), new byte[] { 1 });
            for (int i = 0; i < paths.Count; i++)
            {
                string file = Paths.Safe(root, paths[i]);
                string hash = "-"; long size = 0;
                if (File.Exists(file))
                {
                    string backup = Paths.Safe(transaction, "backup/" + i);
                    Paths.ReplaceCopy(file, backup);
                    hash = Paths.HashFile(backup); size = new FileInfo(backup).Length;
                    // Comparing the live file with its backup catches a change made during the
                    // copy.
                    if (Paths.HashFile(file) != hash)
                        throw new IOException("Oyun dosyası kurulum sırasında değişti.");
                }
                plan.Append(hash).Append(' ').Append(size).Append(' ')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(paths[i]))).Append('\n');
            }
            // Written only after all backups; before it exists, Recover retires the transaction
            // without rollback, which is correct because no root file has changed yet.
            Paths.Atomic(Paths.Safe(transaction, "plan"), Encoding.UTF8.GetBytes(plan.ToString()));

            for (int i = 0; i < changes.Count; i++)
            {
                var entry = changes[i];
                // The denominator is all touched paths: with 2 changes, 1 obsolete file and the
                // baseline, the second change reports 50 percent.
                Progress("Kuruluyor · " + entry.Name, 100.0 * (i + 1) / Math.Max(1, paths.Count));
                Paths.ReplaceCopy(Paths.Safe(work, "downloads/" + entry.Hash + ".part"), Paths.Safe(root, entry.Name));
                AfterInstallFile?.Invoke(i);
            }
            foreach (string item in obsolete)
            {
                string file = Paths.Safe(root, item);
                if (File.Exists(file)) File.Delete(file);
            }
            if (cache == null) {
                if (!Verify(catalog)) throw new IOException("Kurulum sonrası doğrulama başarısız.");
            } else {
                var changed = new HashSet<string>(changes.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
                var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Changed entries are passed as a forced full check; the others may rely on the
                // cache.
                foreach (var entry in catalog.Files) if (!cache.Matches(entry, CancellationToken.None, changed.Contains(entry.Name), checkedDirectories, null))
                    throw new IOException("Kurulum sonrası doğrulama başarısız: " + entry.Name);
            }
            // Order matters: baseline, then accepted catalog, then the committed marker; once the
            // marker exists, Recover no longer rolls back.
            if (!catalog.PatchOnly) {
                Paths.Atomic(Paths.Safe(root, LocalRelease), catalog.Envelope);
                AfterInstallBaseline?.Invoke();
            }
            Paths.Atomic(accepted, catalog.Envelope);
            Paths.Atomic(Paths.Safe(transaction, "committed"), new byte[] { 1 });
        }
        catch
        {
            // A failure before the marker is rolled back, then the original exception is rethrown.
            Recover();
            throw;
        }
        // Retires the committed transaction without rollback; part files are deleted only after
        // that.
        Recover();
        foreach (var entry in changes)
        {
            string part = Paths.Safe(work, "downloads/" + entry.Hash + ".part");
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
