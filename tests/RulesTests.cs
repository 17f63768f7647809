/*
 * Checks Paths' name and folder rules and what Catalog.Read refuses; lists are signed with the
 * valid key, so each refusal comes from content, not signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalveTia.Tests
{
    /// <summary>The rules that every update, repair and cleanup rests on.</summary>
    public class RulesTests : Publisher
    {
        /// <summary>
        /// Parent steps, empty segments, a trailing dot and a device name share one message, a
        /// backslash gets another, and names such as docs/readme.dll or readme.txt a third.
        /// </summary>
        [Theory]
        [InlineData("../outside.dll", "Güvensiz dosya yolu.")]
        [InlineData("pack//root.epk", "Güvensiz dosya yolu.")]
        [InlineData("pack/root.", "Güvensiz dosya yolu.")]
        [InlineData("lib/NUL.txt", "Güvensiz dosya yolu.")]
        [InlineData("pack\\root.epk", "Geçersiz dosya yolu.")]
        [InlineData("docs/readme.dll", "Güncelleme oyun dosyaları dışına yazamaz.")]
        [InlineData("readme.txt", "Güncelleme oyun dosyaları dışına yazamaz.")]
        public void NamesOutsideTheGameFilesAreRefused(string name, string message)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Paths.ValidateName(name)).Message);
        }

        [Fact]
        public void SafeKeepsPathsInsideTheGameFolder()
        {
            foreach (string name in new[] { "pack/root.epk", "x64/metin2client.exe", "gamepixel/build_id.txt", "lib/ui.py", "locale_list.txt", "python27.dll" })
                Paths.ValidateName(name);
            // The sibling game2 begins with the game folder's name, so this separates a
            // whole-segment check from a string-prefix one; "." is the folder itself.
            Assert.Throws<InvalidDataException>(() => Paths.Safe(Game, "../game2/metin2client.exe"));
            Assert.Throws<InvalidDataException>(() => Paths.Safe(Game, "."));
            // An upper-case request comes back spelled lib/UserDict.pyc.
            Assert.Equal(Local("lib/UserDict.pyc"), Paths.Safe(Game, "lib/USERDICT.PYC"));
        }

        static string Refusal(Action<Dictionary<string, byte[]>> change, bool patchOnly = false)
        {
            var files = Files("v1");
            change(files);
            return Assert.Throws<InvalidDataException>(() => Catalog.Read(SignedCatalog("1.0.0.1", files, null, patchOnly), Key)).Message;
        }

        [Fact]
        public void CatalogRefusesAmbiguousOrIncompleteLists()
        {
            // A case-only duplicate, a file also used as a folder, a missing required file and an
            // extra client .bin each fail alone, since v1 is otherwise valid.
            Assert.Equal("Tekrarlanan güncelleme dosyası.", Refusal(files => files["PACK/ROOT.EPK"] = new byte[1]));
            Assert.Equal("Dosya/klasör çakışması.", Refusal(files => files["pack/index/extra.epk"] = new byte[1]));
            Assert.Equal("Gerekli oyun dosyaları listede yok.", Refusal(files => files.Remove("pack/index")));
            Assert.Equal("Güncellemenin oyun giriş dosyası eksik veya belirsiz.", Refusal(files => files["metin2client.bin"] = new byte[1]));

            var patch = Files("v1");
            patch.Remove("pack/root.eix");
            patch.Remove("pack/root.epk");
            // In a patch-only list a pack's EIX and EPK may both be left out, leaving six files,
            // but not one without the other.
            Assert.Equal(6, Catalog.Read(SignedCatalog("1.0.0.1", patch, null, true), Key).Files.Count);
            Assert.Equal("Seçili packin EIX/EPK çifti eksik.", Refusal(files => { files.Remove("pack/root.epk"); }, true));
        }
    }
}
