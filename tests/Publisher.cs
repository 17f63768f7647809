/*
 * Makes the signed lists and PE images the code under test reads, and serves them through an
 * HttpClient whose handler is a FolderServer reading the server folder. Test classes derive from
 * it, so xUnit builds one instance per test with its own temporary root, and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalveTia.Stubs;

namespace CalveTia.Tests
{
    /// <summary>
    /// What a publisher's tool does: signs with the development key's private half and uploads to
    /// the stand-in server. Each test gets its own game folder and server folder.
    /// </summary>
    public class Publisher : IDisposable
    {
        public static readonly Uri Url = new Uri("https://localhost/");
        /// <summary>
        /// The public key the code under test verifies with; PrivateKey holds its private half.
        /// </summary>
        public static readonly RSAParameters Key = TrustedKey.Parse(TrustedKey.Blob());
        public readonly string Root, Game;
        public readonly FolderServer Server;
        public readonly HttpClient Http;

        public Publisher()
        {
            // A new GUID per instance gives every test its own root.
            Root = Path.Combine(Path.GetTempPath(), "calvetia-" + Guid.NewGuid().ToString("N"));
            Game = Path.Combine(Root, "game");
            Directory.CreateDirectory(Game);
            Server = new FolderServer(Path.Combine(Root, "server"));
            Http = new HttpClient(Server);
        }

        public void Dispose() { Http.Dispose(); Directory.Delete(Root, true); }

        /// <summary>The development key's private half, from test data.</summary>
        public static RSACryptoServiceProvider PrivateKey()
        {
            // PersistKeyInCsp false keeps the imported key from staying in the machine's key
            // store.
            var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "development-key.xml")));
            return rsa;
        }

        public static byte[] Sign(byte[] data)
        {
            // RSACryptoServiceProvider signs the SHA-256 hash with PKCS#1 v1.5 padding; the
            // 3072-bit key gives 384 bytes.
            using (var rsa = PrivateKey()) return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>Magic, text length, text, signature of the text.</summary>
        public static byte[] Envelope(string magic, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            // The length is BitConverter's four bytes of the body size, and only the body is
            // signed.
            return Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(body.Length)).Concat(body).Concat(Sign(body)).ToArray();
        }

        static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        public static byte[] SignedCatalog(string version, IDictionary<string, byte[]> files, string notes = null, bool patchOnly = false)
        {
            // DX9-PATCH-2 marks a patch-only list; notes, if any, go base64 on one line.
            var text = new StringBuilder(patchOnly ? "DX9-PATCH-2\n" : "DX9-PATCH-1\n").Append("version ").Append(version).Append('\n');
            if (notes != null) text.Append("notes ").Append(B64(notes)).Append('\n');
            // A file line is Paths.Hash of the content, its length and its base64 name, so a name
            // with spaces or other letters stays one field.
            foreach (var file in files) text.Append(Paths.Hash(file.Value)).Append(' ').Append(file.Value.Length).Append(' ').Append(B64(file.Key)).Append('\n');
            return Envelope("DX9UPD1\n", text.ToString());
        }

        /// <summary>A PE image: 0x14C is 32-bit, 0x8664 64-bit; dll sets the DLL flag.</summary>
        public static byte[] Pe(ushort machine, bool dll, string tag)
        {
            var data = new byte[512];
            data[0] = (byte)'M'; data[1] = (byte)'Z';
            // 0x3C holds the PE header offset 0x40, where the signature, the machine field at 0x44
            // and the characteristics at 0x56 follow; 0x0002 marks an executable, 0x2000 a DLL.
            BitConverter.GetBytes(0x40).CopyTo(data, 0x3C);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(data, 0x40);
            BitConverter.GetBytes(machine).CopyTo(data, 0x44);
            BitConverter.GetBytes((ushort)(dll ? 0x2002 : 0x0002)).CopyTo(data, 0x56);
            // The tag makes each release's bytes, and so its hashes, differ.
            Encoding.ASCII.GetBytes(tag).CopyTo(data, 0x100);
            return data;
        }

        /// <summary>A full release whose files all carry the tag, with its signed pack manifest.</summary>
        public static Dictionary<string, byte[]> Files(string tag, byte[] manifestSignature = null)
        {
            var files = new Dictionary<string, byte[]> {
                ["metin2client.exe"] = Pe(0x14C, false, tag),
                ["gardania/gardaniaguard.dll"] = Pe(0x14C, true, tag),
                ["pack/index"] = Encoding.ASCII.GetBytes("root\n"),
                ["pack/format.policy"] = Encoding.ASCII.GetBytes("1\n"),
                ["pack/root.eix"] = Encoding.ASCII.GetBytes("eix " + tag),
                ["pack/root.epk"] = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 + tag.Length)).ToArray(),
            };
            // Built from the pack/ entries before manifest.txt and manifest.sig are added, so it
            // never lists them; with them a release has eight files.
            string manifest = "DX9-PACK-MANIFEST-1\nrelease 1\n" + string.Concat(files.Where(f => f.Key.StartsWith("pack/")).Select(f => Paths.Hash(f.Value) + " " + f.Value.Length + " " + f.Key + "\n"));
            files["pack/manifest.txt"] = Encoding.ASCII.GetBytes(manifest);
            // A test may pass a signature the key never made; otherwise the manifest text is
            // signed.
            files["pack/manifest.sig"] = manifestSignature ?? Sign(files["pack/manifest.txt"]);
            return files;
        }

        /// <summary>Uploads the files as chunks and the signed list as latest.dx9.</summary>
        public byte[] Publish(string version, IDictionary<string, byte[]> files, string notes = null)
        {
            // Chunks are named by content hash, so equal files share one chunk.
            foreach (var file in files.Values) Server.Put(Url.Host, "chunks/" + Paths.Hash(file) + ".bin", file);
            byte[] catalog = SignedCatalog(version, files, notes);
            Server.Put(Url.Host, "latest.dx9", catalog);
            return catalog;
        }

        public Engine Engine() { return new Engine(Game, Key, Http); }

        public string Local(string name) { return Path.Combine(Game, name); }

        /// <summary>What Launcher.Check does with the engine: fetch the list, then update unless the local release serves.</summary>
        public async Task<Catalog> Check(Engine engine, bool fullCheck = false)
        {
            Catalog catalog = await engine.Fetch(Url, CancellationToken.None, fullCheck);
            // Fetch's catalog is returned even when the local release serves and Update is
            // skipped.
            if (!engine.UsingLocalRelease) await engine.Update(Url, catalog, CancellationToken.None, fullCheck);
            return catalog;
        }
    }
}
