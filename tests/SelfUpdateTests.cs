/*
 * Tests the launcher's self-update: Check against the server's latest.launcher, Stage and Install
 * over every launcher copy, and CheckFloor against the installed record; the lists are envelopes
 * signed with the development key.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalveTia.Tests
{
    public class SelfUpdateTests : Publisher
    {
        static byte[] List(string version, byte[] launcher)
        {
            // The signed text is a header, a version line, then the launcher's hash and length.
            return Envelope("DX9LCH1\n", "ALVOBEX-LAUNCHER-1\nversion " + version + "\n" + Paths.Hash(launcher) + " " + launcher.Length + "\n");
        }

        static LauncherRelease Release(string version, byte[] launcher) { return LauncherRelease.Read(List(version, launcher), Key); }

        [Fact]
        public async Task CheckSkipsAMissingOrOlderLauncherList()
        {
            // With no list the server answers 404 and Check returns false; the older version also
            // gives false.
            Assert.False(await SelfUpdate.Check(Url, Http, Key, CancellationToken.None));
            Server.Put(Url.Host, "latest.launcher", List("3.0.0.56", Pe(0x14C, false, "old launcher")));
            Assert.False(await SelfUpdate.Check(Url, Http, Key, CancellationToken.None));
            // Two requests, both for the list, so neither case downloaded a launcher.
            Assert.Equal(2, Server.Requests.Count);
        }

        [Fact]
        public void StageAndInstallReplaceEveryLauncherCopy()
        {
            byte[] old = Pe(0x14C, false, "3.0.0.57"), fresh = Pe(0x14C, false, "3.0.0.58");
            File.WriteAllBytes(Local("Oyunu Başlat.exe"), old);
            File.WriteAllBytes(Local("CalveTia.exe"), old);
            File.WriteAllBytes(Local("download.exe"), fresh);
            LauncherRelease release = Release("3.0.0.58", fresh);

            string staged = SelfUpdate.Stage(Game, Local("download.exe"), release, Key);
            // Holding one copy open with read sharing makes Install fail, and the other copy keeps
            // its old bytes and no release record is written.
            using (File.Open(Local("CalveTia.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.ThrowsAny<IOException>(() => SelfUpdate.Install(Game, staged, release, Key));
            Assert.Equal(old, File.ReadAllBytes(Local("Oyunu Başlat.exe")));
            Assert.False(File.Exists(Local(".dx9update/launcher.release")));

            // Install returns the path of the Oyunu Başlat.exe copy, and every copy plus the
            // record gets the new bytes.
            Assert.Equal(Local("Oyunu Başlat.exe"), SelfUpdate.Install(Game, staged, release, Key));
            Assert.Equal(fresh, File.ReadAllBytes(Local("Oyunu Başlat.exe")));
            Assert.Equal(fresh, File.ReadAllBytes(Local("CalveTia.exe")));
            Assert.Equal(release.Envelope, File.ReadAllBytes(Local(".dx9update/launcher.release")));

            // The installed record is the floor: nothing older, and not the same version with other bytes.
            Assert.Throws<IOException>(() => SelfUpdate.CheckFloor(Game, Release("3.0.0.57", fresh), Key));
            Assert.Throws<IOException>(() => SelfUpdate.CheckFloor(Game, Release("3.0.0.58", old), Key));
            SelfUpdate.CheckFloor(Game, release, Key);
        }
    }
}
