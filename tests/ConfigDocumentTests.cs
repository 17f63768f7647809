/*
 * Tests ConfigDocument in the per-test game folder: reading values, saving changes that keep other
 * lines, keeping the encoding and the byte order mark, refusing a save after the file changed, and
 * holding the client files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Metin2Config;
using Xunit;

namespace CalveTia.Tests
{
    public class ConfigDocumentTests : Publisher
    {
        static readonly string NL = Environment.NewLine;

        [Fact]
        public void SaveRewritesChangedKeysAndKeepsTheRest()
        {
            string path = Local("metin2.cfg");
            // Keys ignore case and the later line wins, so WIDTH reads 1024; the semicolon line
            // and HEIGHT, which has no value, give no entry.
            File.WriteAllBytes(path, Encoding.GetEncoding(1254).GetBytes("WIDTH 800\r\n; yorum\r\nwidth\t1024\r\nDİL şç\r\nHEIGHT\r\n"));
            var document = new ConfigDocument(path);
            Assert.Equal("1024", document.Values()["WIDTH"]);
            Assert.Equal("şç", document.Values()["DİL"]);
            Assert.False(document.Values().ContainsKey("HEIGHT"));

            document.Save(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["width"] = "1280", ["GAMMA"] = "3" });
            // The change lands on the first WIDTH line in that line's spelling, the duplicate
            // width line goes, GAMMA is appended, and every line ends with Environment.NewLine.
            Assert.Equal("WIDTH\t\t1280" + NL + "; yorum" + NL + "DİL şç" + NL + "HEIGHT" + NL + "GAMMA\t\t3" + NL, File.ReadAllText(path, Encoding.GetEncoding(1254)));
            // The backup keeps the bytes from before the save.
            Assert.Equal(Encoding.GetEncoding(1254).GetBytes("WIDTH 800\r\n; yorum\r\nwidth\t1024\r\nDİL şç\r\nHEIGHT\r\n"), File.ReadAllBytes(path + ".config-backup"));

            string marked = Local("bom.cfg");
            File.WriteAllBytes(marked, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("DİL tr\n")).ToArray());
            new ConfigDocument(marked).Save(new Dictionary<string, string> { ["DİL"] = "şç" });
            // The byte order mark survives and the text stays UTF-8.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("DİL\t\tşç" + NL)).ToArray(), File.ReadAllBytes(marked));
        }

        [Fact]
        public void SaveIsRefusedWhenTheFileChangedAfterItWasRead()
        {
            string path = Local("metin2.cfg");
            File.WriteAllText(path, "WIDTH 800\n");
            var document = new ConfigDocument(path);
            File.WriteAllText(path, "WIDTH 640\n");
            // The file changed between reading and saving, so Save throws and keeps the newer
            // content.
            Assert.Throws<IOException>(() => document.Save(new Dictionary<string, string> { ["WIDTH"] = "1024" }));
            Assert.Equal("WIDTH 640\n", File.ReadAllText(path));
        }

        [Fact]
        public void HoldGameFilesKeepsTheClientFromBeingOpenedForWriting()
        {
            File.WriteAllBytes(Local("metin2client.exe"), Pe(0x14C, false, "client"));
            using (ConfigDocument.HoldGameFiles(Game))
                Assert.ThrowsAny<IOException>(() => File.Open(Local("metin2client.exe"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite).Dispose());
            File.Open(Local("metin2client.exe"), FileMode.Open, FileAccess.ReadWrite).Dispose();
        }
    }
}
