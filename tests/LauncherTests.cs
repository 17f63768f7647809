/*
 * Each test but the last installs release v1 through Check, then plants or alters files in the
 * game folder and checks what the engine and the guard object do with them; the last feeds the
 * guard a CRC list served from the provider's host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace CalveTia.Tests
{
    /// <summary>What the launcher does after a check and on Play: move old data aside, the guard, the client.</summary>
    public class LauncherTests : Publisher
    {
        /// <summary>
        /// The decompress delegate throws, so fetching any .lz guard file fails the test; every
        /// guard here must come from the release or already be on disk.
        /// </summary>
        GardaniaPatch Guard() { return new GardaniaPatch(Game, Http, (data, size) => throw new InvalidOperationException("no .lz expected")); }

        [Fact]
        public async Task OldPacksAndPlayerDataAreMovedAside()
        {
            Publish("1.0.0.1", Files("v1"));
            Engine engine = Engine();
            Catalog catalog = await Check(engine);
            File.WriteAllText(Local("pack/old.epk"), "eski");
            Directory.CreateDirectory(Local("lib/inventory"));
            File.WriteAllText(Local("lib/inventory/slots.txt"), "envanter");
            Directory.CreateDirectory(Local("lib/xml"));
            File.WriteAllText(Local("lib/xml/biolog7"), "1#0");

            // Three files move: the pack the catalog doesn't list, the inventory file to
            // UserData/inventory and lib/xml's file to UserData/biolog; a second call finds
            // nothing and returns zero.
            Assert.Equal(3, engine.BackupExtraPacks(catalog));
            Assert.Equal("eski", File.ReadAllText(Directory.GetFiles(Local(".dx9update/pack_backups"), "old.epk", SearchOption.AllDirectories).Single()));
            Assert.Equal("envanter", File.ReadAllText(Local("UserData/inventory/slots.txt")));
            Assert.Equal("1#0", File.ReadAllText(Local("UserData/biolog/biolog7")));
            Assert.False(File.Exists(Local("pack/old.epk")) || File.Exists(Local("lib/inventory/slots.txt")) || File.Exists(Local("lib/xml/biolog7")));
            Assert.Equal(0, engine.BackupExtraPacks(catalog));
        }

        [Fact]
        public async Task AManifestWithABadSignatureMovesNothing()
        {
            Publish("1.0.0.1", Files("v1", manifestSignature: new byte[384]));
            Engine engine = Engine();
            Catalog catalog = await Check(engine);
            File.WriteAllText(Local("pack/old.epk"), "eski");

            // With a manifest signature the key never made, nothing is moved.
            var error = Assert.Throws<IOException>(() => engine.BackupExtraPacks(catalog));
            Assert.Contains("imzası geçersiz", error.Message);
            Assert.True(File.Exists(Local("pack/old.epk")));
        }

        [Fact]
        public async Task PlayPicksTheClientAndChecksGuardAndMachine()
        {
            Publish("1.0.0.1", Files("v1"));
            Engine engine = Engine();
            Catalog catalog = await Check(engine);
            GardaniaPatch guard = Guard();
            await guard.Update(CancellationToken.None, true, catalog.Files);
            // All requests went to the update host, so the guard came from the catalog's files.
            Assert.DoesNotContain(Server.Requests, r => !r.StartsWith("localhost/"));

            string executable = engine.GameExecutable(catalog, "metin2client.exe", guard.Architecture("x86"), null, "x64/metin2client.exe");
            Assert.Equal(Local("metin2client.exe"), executable);
            guard.VerifyForLaunch(executable, CancellationToken.None);
            // The client is a 0x14C image, so VerifyMachine accepts it with false and refuses it
            // with true; a 0x8664 image is refused with false.
            GameTargets.VerifyMachine(executable, false);
            Assert.Throws<IOException>(() => GameTargets.VerifyMachine(executable, true));
            File.WriteAllBytes(Local("x64.exe"), Pe(0x8664, false, "x64"));
            Assert.Throws<IOException>(() => GameTargets.VerifyMachine(Local("x64.exe"), false));

            File.AppendAllText(Local("gardania/gardaniaguard.dll"), "!");
            // One appended byte in the installed guard DLL fails the launch check.
            Assert.Throws<IOException>(() => guard.VerifyForLaunch(executable, CancellationToken.None));
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            // Bitwise reflected CRC-32 with an all-ones start and a final inversion, the form the
            // CRC list lines carry.
            foreach (byte b in data) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            return ~crc;
        }

        [Fact]
        public async Task GuardFromTheProviderIsCheckedAgainstItsCrcList()
        {
            GardaniaPatch guard = Guard();
            guard.Configure(new XElement("updater"));
            // An empty updater element is accepted; one with this foreground_patch is refused.
            Assert.Throws<InvalidDataException>(() => guard.Configure(XElement.Parse("<updater><foreground_patch crcpatch_url='https://example.com/' crcversion='guard_v1.0'/></updater>")));

            byte[] dll = Pe(0x14C, true, "guard");
            Directory.CreateDirectory(Local("gardania"));
            File.WriteAllBytes(Local("gardania/GardaniaGuard.dll"), dll);
            // A list line holds the CRC in eight hex digits, the length, two zeros and the name,
            // here matching the DLL already on disk.
            Server.Put("cloud.gardania.org", "guard_v1.0/crclist", Encoding.ASCII.GetBytes(Crc32(dll).ToString("x8") + " " + dll.Length + " 0 0 GardaniaGuard.dll\r\n"));
            await guard.Update(CancellationToken.None, true);
            // The local DLL matches its line, so only the list is fetched.
            Assert.Equal(new[] { "cloud.gardania.org/guard_v1.0/crclist" }, Server.Requests);
            // The only guard on disk is a 32-bit DLL, and auto gives x86.
            Assert.Equal("x86", guard.Architecture("auto"));
            guard.VerifyForLaunch(Local("metin2client.exe"), CancellationToken.None);

            Server.Put("cloud.gardania.org", "guard_v1.0/crclist", Encoding.ASCII.GetBytes(Crc32(dll).ToString("x8") + " " + dll.Length + " 0 0 Other.dll\n"));
            await Assert.ThrowsAsync<InvalidDataException>(() => guard.Update(CancellationToken.None, true));
            // A list naming another file is refused, and Has32 is false afterward.
            Assert.False(guard.Has32);
        }
    }
}
