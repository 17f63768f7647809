/*
 * Drives the engine through Publisher's Check against published releases: a first install and an
 * idle second check, repair of a changed file, resuming a partial download, rollback of a failed
 * install, and refusal of older, changed or forged lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalveTia.Tests
{
    public class UpdateTests : Publisher
    {
        /// <summary>
        /// Installed means every file's bytes match, client.release and .dx9update/accepted.dx9
        /// both hold the published list bytes, and neither the transaction nor the cleanup folder
        /// is left.
        /// </summary>
        void AssertInstalled(IDictionary<string, byte[]> files, byte[] catalog)
        {
            foreach (var file in files) Assert.Equal(file.Value, File.ReadAllBytes(Local(file.Key)));
            Assert.Equal(catalog, File.ReadAllBytes(Local("client.release")));
            Assert.Equal(catalog, File.ReadAllBytes(Local(".dx9update/accepted.dx9")));
            Assert.False(Directory.Exists(Local(".dx9update/transaction")) || Directory.Exists(Local(".dx9update/cleanup")));
        }

        [Fact]
        public async Task CheckInstallsTheReleaseAndASecondCheckDownloadsNothing()
        {
            var files = Files("v1");
            byte[] published = Publish("1.0.0.1", files, "Yeni sürüm\nnotları");
            var phases = new List<string>();
            Engine engine = Engine();
            engine.Phase = phases.Add;
            Catalog catalog = await Check(engine);
            // Notes travel base64-encoded in the list, so the line break survives.
            Assert.Equal("Yeni sürüm\nnotları", catalog.Notes);
            Assert.Equal("complete", phases.Last());
            AssertInstalled(files, published);
            // The verified-files cache is written after the install.
            Assert.True(File.Exists(Local(".dx9update/verified-files.txt")));

            int requests = Server.Requests.Count;
            await Check(Engine());
            // With the files already verified, the second check fetches only latest.dx9 and no
            // chunk.
            Assert.Equal(new[] { "localhost/latest.dx9" }, Server.Requests.Skip(requests));

            // A damaged cache record whose name is not a valid path is discarded, not fatal.
            File.AppendAllText(Local(".dx9update/verified-files.txt"), new string('0', 64) + " 1 1 1 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("../x")) + "\n");
            await Check(Engine());
            AssertInstalled(files, published);
        }

        [Fact]
        public async Task RepairRestoresAFileChangedInPlace()
        {
            var files = Files("v1");
            Publish("1.0.0.1", files);
            await Check(Engine());
            byte[] damaged = (byte[])files["pack/root.epk"].Clone();
            // Same length with one byte flipped at offset 1000, so the size alone doesn't reveal
            // the damage.
            damaged[1000] ^= 0xFF;
            File.WriteAllBytes(Local("pack/root.epk"), damaged);

            await Check(Engine(), fullCheck: true);
            Assert.Equal(files["pack/root.epk"], File.ReadAllBytes(Local("pack/root.epk")));
        }

        [Fact]
        public async Task AnInterruptedDownloadResumesWithARangeRequest()
        {
            var files = Files("v1");
            Publish("1.0.0.1", files);
            byte[] pack = files["pack/root.epk"];
            string part = Local(".dx9update/downloads/" + Paths.Hash(pack) + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            // The .part file is named by the chunk's hash and holds 120000 of its 300000 bytes.
            File.WriteAllBytes(part, pack.Take(120000).ToArray());

            await Check(Engine());
            // The engine asks for the rest from byte 120000, and the joined file equals the pack.
            Assert.Contains("localhost/chunks/" + Paths.Hash(pack) + ".bin from 120000", Server.Requests);
            Assert.Equal(pack, File.ReadAllBytes(Local("pack/root.epk")));
        }

        [Fact]
        public async Task AFailedInstallIsRolledBack()
        {
            var old = Files("v1");
            byte[] oldCatalog = Publish("1.0.0.1", old);
            await Check(Engine());
            Publish("1.0.0.2", Files("v2"));

            Engine engine = Engine();
            // The hook throws after the second installed file, index 1, midway through the
            // release.
            engine.AfterInstallFile = index => { if (index == 1) throw new IOException("yarıda kesildi"); };
            var error = await Assert.ThrowsAsync<IOException>(() => Check(engine));
            Assert.Equal("yarıda kesildi", error.Message);
            // The error surfaces unchanged, and v1's files and list are back in place.
            AssertInstalled(old, oldCatalog);
        }

        [Fact]
        public async Task FetchRefusesOlderChangedOrUnsignedReleases()
        {
            Publish("1.0.0.2", Files("v2"));
            await Check(Engine());

            // Older than the installed release: the local release serves while its files match...
            Publish("1.0.0.1", Files("v1"));
            Engine engine = Engine();
            Catalog local = await engine.Fetch(Url, CancellationToken.None);
            Assert.True(engine.UsingLocalRelease);
            Assert.Equal(new Version(1, 0, 0, 2), local.Version);
            // ...and without it, older than the accepted one is refused.
            File.Delete(Local("client.release"));
            await Assert.ThrowsAsync<IOException>(() => Engine().Fetch(Url, CancellationToken.None));

            // The same version with other notes gives different signed bytes, which are refused.
            Publish("1.0.0.2", Files("v2"), "aynı numara, başka içerik");
            await Assert.ThrowsAsync<IOException>(() => Engine().Fetch(Url, CancellationToken.None));

            byte[] forged = SignedCatalog("1.0.0.3", Files("v3"));
            // Byte 20 lies in the signed text, past the 8-byte magic and the 4-byte length, so the
            // signature check fails.
            forged[20] ^= 1;
            Server.Put(Url.Host, "latest.dx9", forged);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Engine().Fetch(Url, CancellationToken.None));
            Assert.Equal("Güncellemenin imzası doğrulanamadı.", error.Message);
        }
    }
}
