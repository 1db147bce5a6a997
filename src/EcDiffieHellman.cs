/*
 * Performs elliptic-curve Diffie-Hellman key agreement with BouncyCastle and turns the agreed
 * secret into AES-128 keys. The constructor creates a P-256 key pair whose raw public point
 * GetPublicKeyBytes exports and whose private key drives GenerateSharedSecret; the hashed variant
 * feeds EncryptGCQ and DecrypttGCQ, which use the 32-byte SHA-256 output as key and IV. A separate
 * P-521 pair for secure-API requests is created by GetPublicKeyBytesForSecureAPI, which must run
 * before GenerateSharedSecretSecureAPI. One SHA-256 digest instance is shared by both hashing
 * methods, and each resets it before use.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace PRIBEVIO.Security
{
    // Ec Diffie-Hellman implementation for key exchange, uses BouncyCastle library for encryption
    public sealed class EcDiffieHellman
    {
        private const string AlgorithmName = "ECDH";

        private AsymmetricCipherKeyPair keys;
        private ECDomainParameters domainParameters;
        /// <summary>
        /// P-521 domain used only to decode peer keys in GenerateSharedSecretSecureAPI.
        /// </summary>
        private ECDomainParameters secureDomainParameters;
        
        private Sha256Digest sha;
        
        // used in SecureApi requests
        private AsymmetricCipherKeyPair aKeyPair;
        /// <summary>
        /// Both are null until GetPublicKeyBytesForSecureAPI runs; each call to it replaces them
        /// with a fresh pair.
        /// </summary>
        private IBasicAgreement aKeyAgree;

        public EcDiffieHellman()
        {
            X9ECParameters x9EC = CustomNamedCurves.GetByName("secp256r1");
            domainParameters = new ECDomainParameters(x9EC.Curve, x9EC.G, x9EC.N);

            ECKeyGenerationParameters generationParameters =
                new ECKeyGenerationParameters(domainParameters, new SecureRandom());
            
            X9ECParameters x9SecureEC = CustomNamedCurves.GetByName("secp521r1");
            secureDomainParameters = new ECDomainParameters(x9SecureEC.Curve, x9SecureEC.G, x9SecureEC.N);

            var keyPairGenerator = GeneratorUtilities.GetKeyPairGenerator(AlgorithmName);
            keyPairGenerator.Init(generationParameters);

            keys = keyPairGenerator.GenerateKeyPair();

            sha = new Sha256Digest();
        }

        /// <summary>
        /// Both sides derive the same hashed secret from their own private key and the other's
        /// public key, so this ciphertext decrypts with DecrypttGCQ on the other side given this
        /// side's public key.
        /// </summary>
        public byte[] EncryptGCQ(byte[] otherPartyPublicKey, string bytesToBeEncrypted)
        {
            var sharedSecret = GenerateSharedSecretHashed(otherPartyPublicKey);
            var toBeEncrypted = Encoding.UTF8.GetBytes(bytesToBeEncrypted);

            Aes128Encryptor encryptor = new Aes128Encryptor(sharedSecret); 
            var encryptedBytes = encryptor.Encrypt(toBeEncrypted);

            return encryptedBytes;
        }

        public byte[] DecrypttGCQ(byte[] otherPartyPublicKey, byte[] encryptedBytes)
        {
            var sharedSecret = GenerateSharedSecretHashed(otherPartyPublicKey);

            Aes128Decryptor decryptor = new Aes128Decryptor(sharedSecret);
            var decryptedBytes = decryptor.Decrypt(encryptedBytes);

            return decryptedBytes;
        }

        public byte[] GetPublicKeyBytesForSecureAPI()
        {
            // NIST P-521 is the same curve as secp521r1, so these keys agree with peer points
            // decoded on secureDomainParameters.
            X9ECParameters x9Secure = NistNamedCurves.GetByName("P-521");

            ECDomainParameters domainSecure =
                new ECDomainParameters(x9Secure.Curve, x9Secure.G, x9Secure.N, x9Secure.H, x9Secure.GetSeed());

            ECKeyPairGenerator generatorSecure = new ECKeyPairGenerator();
            generatorSecure.Init(new ECKeyGenerationParameters(domainSecure, new SecureRandom()));

            aKeyPair = generatorSecure.GenerateKeyPair();

            aKeyAgree = AgreementUtilities.GetBasicAgreement(AlgorithmName);
            aKeyAgree.Init(aKeyPair.Private);

            var publicParams = (ECPublicKeyParameters) aKeyPair.Public;

            // Uncompressed encoding is 0x04 followed by X and Y; dropping the first byte leaves
            // raw X then Y, 132 bytes for P-521 at 66 per coordinate.
            byte[] encodedPoint = publicParams.Q.GetEncoded(false);

            byte[] rawKey = new byte[encodedPoint.Length - 1];

            Array.Copy(encodedPoint, 1, rawKey, 0, rawKey.Length);

            var ECKey = new byte[] {0x45, 0x43, 0x4B, 0x35}; // "ECK5" in hex
            var keySize = new byte[] {0x42, 0x00, 0x00, 0x00}; // 66 in hex (little endian)

            // The result is an 8-byte header, a 4-byte tag then the coordinate length 66 in
            // little-endian, followed by the 132 raw bytes, 140 in total.
            return ECKey.Concat(keySize).Concat(rawKey).ToArray();
        }

        public byte[] GetPublicKeyBytes()
        {
            ECPublicKeyParameters publicParams = (ECPublicKeyParameters) keys.Public;

            byte[] encodedPoint = publicParams.Q.GetEncoded( false );
            byte[] rawKey = new byte[encodedPoint.Length - 1];
            Array.Copy( encodedPoint, 1, rawKey, 0, rawKey.Length );
            
            return rawKey;
        }

        public byte[] GenerateSharedSecret(byte[] otherPartyPublicKey)
        {
            Debug.Assert(otherPartyPublicKey.Length >= 64);

            // Rebuilds an uncompressed P-256 point by prefixing 0x04 to the first 64 bytes, X then
            // Y; any bytes beyond 64 are ignored.
            byte[] encodedPoint = new byte[1 + 64];
            encodedPoint[0] = 0x04;
            Array.Copy( otherPartyPublicKey, 0, encodedPoint, 1, 64);

            X9ECPoint secPoint = new X9ECPoint(domainParameters.Curve, encodedPoint);

            ECPublicKeyParameters publicKey = new ECPublicKeyParameters(
                secPoint.Point,
                domainParameters);

            ECDHBasicAgreement keyAgree = new ECDHBasicAgreement();
            keyAgree.Init(keys.Private);

            BigInteger sharedKey = keyAgree.CalculateAgreement(publicKey);
            
            // The agreement is the X coordinate of the shared point; ToByteArrayUnsigned drops
            // leading zero bytes, so the result can be shorter than 32 bytes.
            return sharedKey.ToByteArrayUnsigned();
        }

        /// <summary>
        /// Generate shared secret for secure API, used on requests
        /// </summary>
        /// <param name="otherPartyPublicKey"></param>
        /// <returns></returns>
        public byte[] GenerateSharedSecretSecureAPI(byte[] otherPartyPublicKey)
        {
            Debug.Assert(otherPartyPublicKey.Length >= 64);

            byte[] encodedPoint = new byte[1 + 132];
            encodedPoint[0] = 0x04;
            // Skips the 8-byte header that GetPublicKeyBytesForSecureAPI writes and copies the 132
            // coordinate bytes, so the peer key is expected in that same 140-byte layout.
            Array.Copy(otherPartyPublicKey, 8, encodedPoint, 1, 132);

            X9ECPoint secPoint = new X9ECPoint(secureDomainParameters.Curve, encodedPoint);

            ECPublicKeyParameters publicKey = new ECPublicKeyParameters(
                secPoint.Point,
                secureDomainParameters);

            // Uses the pair from the latest GetPublicKeyBytesForSecureAPI call, so the peer must
            // have received that call's public key.
            aKeyAgree.Init(aKeyPair.Private);
            BigInteger agreement = aKeyAgree.CalculateAgreement(publicKey);

            // Left-pads the agreement to the field size, 66 bytes for P-521, so leading zeros are
            // kept before hashing, unlike GenerateSharedSecret.
            byte[] sharedKeyU = BigIntegers.AsUnsignedByteArray(aKeyAgree.GetFieldSize(), agreement);
            
            byte[] sharedKey = new byte[sha.GetDigestSize()];
            
            sha.Reset();
            sha.BlockUpdate(sharedKeyU, 0, sharedKeyU.Length);
            sha.DoFinal(sharedKey, 0);

            return sharedKey;
        }

        /// <summary>
        /// Finite-field Diffie-Hellman, separate from the EC state: A is parsed as a decimal
        /// integer, the peer's public value under internalParameters, and combined with
        /// bPrivateKey.
        /// </summary>
        public static BigInteger ComputeSharedSecret(string A, AsymmetricKeyParameter bPrivateKey, DHParameters internalParameters)
        {
            var aPublicKey = new DHPublicKeyParameters(new BigInteger(A), internalParameters);
            var bKeyAgree = AgreementUtilities.GetBasicAgreement("DH");
            bKeyAgree.Init(bPrivateKey);
            return bKeyAgree.CalculateAgreement(aPublicKey);
        }

        /// <summary>
        /// Generates shared secret that can be used for encryption.  The shared secred is hashed with SHA-256
        /// to provide further security.
        /// </summary>
        /// <param name="otherPartyPublicKey">
        /// Other parties 256-bit ECC public key in the raw format (64 bytes in total)
        /// The other parties public key can be obtained by calling <see cref="GetPublicKeyBytes"/>
        /// </param>
        /// <returns>SHA-256 hash of the resultant shared secret</returns>
        public byte[] GenerateSharedSecretHashed(byte[] otherPartyPublicKey)
        {
            // The 32-byte SHA-256 of the raw P-256 agreement; used as the AES key-and-IV buffer,
            // its first 16 bytes become the key and the last 16 the IV.
            byte[] sharedKeyU = GenerateSharedSecret(otherPartyPublicKey);
            byte[] sharedKey = new byte[sha.GetDigestSize()];
            
            sha.Reset();
            sha.BlockUpdate(sharedKeyU, 0, sharedKeyU.Length);
            sha.DoFinal(sharedKey, 0);

            return sharedKey;
        }
    }
}
