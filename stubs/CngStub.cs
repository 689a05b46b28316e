// Stand-in for Windows' CNG key storage providers and the TPM, compiled in where the real CNG is
// missing (Mono's CngKey and ECDsaCng throw NotImplementedException). It holds only what
// Program.cs calls. Each persistent P-256 key is kept in a file under LocalApplicationData, in
// CngStub/<provider name>/<key name>.key. The TPM is a device this machine lacks: the Platform
// Crypto Provider throws CryptographicException unless the environment has CNG_STUB_TPM=1, and
// then keeps its keys apart from the software ones. The crypto is BouncyCastle's.
using System.IO;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        private const string TPM_PROVIDER = "Microsoft Platform Crypto Provider";
        private const int KEY_BYTES = 32;

        internal ECPrivateKeyParameters PrivateKey { get; private set; }

        private CngKey(ECPrivateKeyParameters privateKey)
        {
            PrivateKey = privateKey;
        }

        private static string KeyPath(string keyName, CngProvider provider)
        {
            if (provider.Provider == TPM_PROVIDER && Environment.GetEnvironmentVariable("CNG_STUB_TPM") != "1")
                throw new CryptographicException("No TPM is present.");
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "CngStub", provider.Provider, keyName + ".key");
        }

        private static CngKey FromD(BigInteger d)
        {
            return new CngKey(new ECPrivateKeyParameters("EC", d, SecObjectIdentifiers.SecP256r1));
        }

        public static bool Exists(string keyName, CngProvider provider)
        {
            return File.Exists(KeyPath(keyName, provider));
        }

        public static CngKey Open(string keyName, CngProvider provider)
        {
            string path = KeyPath(keyName, provider);
            if (!File.Exists(path)) throw new CryptographicException("The key does not exist: " + keyName);
            return FromD(new BigInteger(1, File.ReadAllBytes(path)));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException("Only ECDsaP256 keys are supported.");
            string path = KeyPath(keyName, creationParameters.Provider);
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var d = ((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, d.ToByteArrayUnsigned());
            return FromD(d);
        }

        /// <summary>
        /// ECC public blob: magic "ECS1" (0x31534345) and key length 32, each 4 bytes little-endian,
        /// then X and Y, 32 bytes each, big-endian.
        /// </summary>
        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob) throw new NotSupportedException("Only EccPublicBlob export is supported.");
            var q = PrivateKey.Parameters.G.Multiply(PrivateKey.D).Normalize();
            byte[] blob = new byte[8 + 2 * KEY_BYTES];
            Buffer.BlockCopy(BitConverter.GetBytes(0x31534345), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(KEY_BYTES), 0, blob, 4, 4);
            q.AffineXCoord.GetEncoded().CopyTo(blob, 8);
            q.AffineYCoord.GetEncoded().CopyTo(blob, 8 + KEY_BYTES);
            return blob;
        }

        public void Dispose()
        {
        }
    }

    public sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key)
        {
            this.key = key;
            HashAlgorithm = CngAlgorithm.Sha256;
        }

        public CngAlgorithm HashAlgorithm { get; set; }

        /// <summary>ECDSA over the hash of the data, as r then s, each 32 bytes.</summary>
        public byte[] SignData(byte[] data)
        {
            ISigner signer = SignerUtilities.GetSigner(HashAlgorithm.Algorithm + "withPLAIN-ECDSA");
            signer.Init(true, key.PrivateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public void Dispose()
        {
        }
    }
}
