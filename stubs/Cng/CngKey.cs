// Stands in for Windows CNG's CngKey on this machine, where Mono's throws NotImplementedException.
// Compiled into the tests only, beside src/EsdkHost.cs; the product build uses the real CNG. Only
// the members that EsdkHost calls are here, and the P-256 work is handed on to BouncyCastle.
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        private const int PublicBlobMagic = 0x31534345;  // "ECS1"
        private const int PrivateBlobMagic = 0x32534345; // "ECS2"
        private const int KeySize = 32;
        private static readonly ECDomainParameters P256 = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

        private readonly CngExportPolicies _exportPolicy;
        private ECPrivateKeyParameters _privateKey;

        private CngKey(BigInteger d, CngExportPolicies exportPolicy)
        {
            _privateKey = new ECPrivateKeyParameters(d, P256);
            _exportPolicy = exportPolicy;
        }

        internal ECPrivateKeyParameters PrivateKey
        {
            get
            {
                if (_privateKey == null) throw new ObjectDisposedException(nameof(CngKey));
                return _privateKey;
            }
        }

        /// <summary>Named keys of the software key storage provider: one file a name.</summary>
        private static string StoredKeyPath(string keyName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CngKeyStore", keyName);
        }

        public static bool Exists(string keyName, CngProvider provider)
        {
            return provider == CngProvider.MicrosoftSoftwareKeyStorageProvider && File.Exists(StoredKeyPath(keyName));
        }

        /// <summary>A stored key is its export policy in one byte, then its private blob.</summary>
        public static CngKey Open(string keyName, CngProvider provider)
        {
            if (!Exists(keyName, provider)) throw new CryptographicException("Keyset does not exist: " + keyName);
            byte[] stored = File.ReadAllBytes(StoredKeyPath(keyName));
            return FromPrivateBlob(Arrays.CopyOfRange(stored, 1, stored.Length), (CngExportPolicies)stored[0]);
        }

        /// <summary>A named key is kept in the software key storage provider; a null name makes it ephemeral.</summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException("Only ECDSA P-256 keys: " + algorithm);
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var key = new CngKey(((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D,
                                 creationParameters.ExportPolicy ?? CngExportPolicies.None);
            if (keyName != null)
            {
                CngProvider provider = creationParameters.Provider ?? CngProvider.MicrosoftSoftwareKeyStorageProvider;
                if (Exists(keyName, provider)) throw new CryptographicException("The key already exists: " + keyName);
                if (provider != CngProvider.MicrosoftSoftwareKeyStorageProvider) throw new NotSupportedException("Unknown provider: " + provider);
                string path = StoredKeyPath(keyName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, Arrays.Prepend(key.Blob(PrivateBlobMagic), (byte)key._exportPolicy));
            }
            return key;
        }

        /// <summary>The key arrived in plaintext, so it may leave that way too.</summary>
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPrivateBlob) throw new NotSupportedException("Only EccPrivateBlob: " + format);
            return FromPrivateBlob(keyBlob, CngExportPolicies.AllowPlaintextExport);
        }

        private static CngKey FromPrivateBlob(byte[] blob, CngExportPolicies exportPolicy)
        {
            if (blob.Length != 8 + 3 * KeySize || BitConverter.ToInt32(blob, 0) != PrivateBlobMagic || BitConverter.ToInt32(blob, 4) != KeySize)
                throw new CryptographicException("Not a P-256 EccPrivateBlob.");
            return new CngKey(new BigInteger(1, blob, 8 + 2 * KeySize, KeySize), exportPolicy);
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format == CngKeyBlobFormat.EccPublicBlob) return Blob(PublicBlobMagic);
            if (format != CngKeyBlobFormat.EccPrivateBlob) throw new NotSupportedException("Unknown blob format: " + format);
            if ((_exportPolicy & CngExportPolicies.AllowPlaintextExport) == 0)
                throw new CryptographicException("The requested operation is not supported: the key's export policy forbids plaintext export.");
            return Blob(PrivateBlobMagic);
        }

        /// <summary>Magic and cbKey (little-endian), X and Y, then D for a private blob.</summary>
        private byte[] Blob(int magic)
        {
            var q = P256.G.Multiply(PrivateKey.D).Normalize();
            var blob = new MemoryStream();
            var writer = new BinaryWriter(blob);
            writer.Write(magic);
            writer.Write(KeySize);
            writer.Write(BigIntegers.AsUnsignedByteArray(KeySize, q.AffineXCoord.ToBigInteger()));
            writer.Write(BigIntegers.AsUnsignedByteArray(KeySize, q.AffineYCoord.ToBigInteger()));
            if (magic == PrivateBlobMagic) writer.Write(BigIntegers.AsUnsignedByteArray(KeySize, PrivateKey.D));
            return blob.ToArray();
        }

        public void Dispose()
        {
            _privateKey = null;
        }
    }
}
