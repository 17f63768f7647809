using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CalveTia.Tests
{
    /// <summary>
    /// Program.Main's queries can't run under Mono (Main also names WPF types), so these take the
    /// same calls: --verify-catalog's Catalog.Read with the trusted key, --public-key-hash's hash.
    /// </summary>
    public class CommandLineTests : Publisher
    {
        [Fact]
        public void VerifyCatalogCountsTheFilesOfASignedListAndRefusesATamperedOne()
        {
            File.WriteAllBytes(Local("latest.dx9"), SignedCatalog("1.0.0.1", Files("v1")));
            Assert.Equal(8, Catalog.Read(File.ReadAllBytes(Local("latest.dx9")), TrustedKey.Parse(TrustedKey.Blob())).Files.Count);

            byte[] tampered = File.ReadAllBytes(Local("latest.dx9"));
            tampered[tampered.Length - 1] ^= 1;
            Assert.Throws<InvalidDataException>(() => Catalog.Read(tampered, TrustedKey.Parse(TrustedKey.Blob())));
        }

        [Fact]
        public void PublicKeyHashIsTheHashOfTheDevelopmentKeyBlob()
        {
            RSAParameters pub;
            using (var key = PrivateKey()) pub = key.ExportParameters(false);
            byte[] blob = Encoding.ASCII.GetBytes("RSA1").Concat(new uint[] { 3072, 3, 384, 0, 0 }.SelectMany(BitConverter.GetBytes)).Concat(pub.Exponent).Concat(pub.Modulus).ToArray();
            Assert.Equal(Paths.Hash(blob), Paths.Hash(TrustedKey.Blob()));
        }
    }
}
