// Stands in for Windows CNG's ECDsaCng on this machine, where Mono's throws NotImplementedException.
// Compiled into the tests only, beside src/EsdkHost.cs; the product build uses the real CNG. Only
// the members that EsdkHost calls are here, and the signing is handed on to BouncyCastle.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    public sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey _key;

        public ECDsaCng(CngKey key)
        {
            _key = key;
            HashAlgorithm = CngAlgorithm.Sha256;
        }

        public CngAlgorithm HashAlgorithm { get; set; }

        /// <summary>Hashes data with HashAlgorithm and signs it: r then s, 32 bytes each.</summary>
        public byte[] SignData(byte[] data)
        {
            var signer = SignerUtilities.GetSigner(HashAlgorithm.Algorithm + "withPLAIN-ECDSA");
            signer.Init(true, new ParametersWithRandom(_key.PrivateKey, new SecureRandom()));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public void Dispose()
        {
        }
    }
}
