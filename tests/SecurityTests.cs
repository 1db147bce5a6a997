/*
 * Runs xUnit checks on EcDiffieHellman's key agreement, message round trips and SecureAPI blob
 * format, its static finite-field helper, and the Aes128Encryptor and Aes128Decryptor pair. .NET's
 * ECDiffieHellman, .NET's AES in CBC mode and BouncyCastle serve as the references. Every test
 * makes its own keys, so tests share no state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace PRIBEVIO.Security.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void KeyExchangeAgreesBetweenTwoPartiesOnly()
        {
            var alice = new EcDiffieHellman();
            var bob = new EcDiffieHellman();
            var eve = new EcDiffieHellman();

            byte[] aliceSecret = alice.GenerateSharedSecretHashed(bob.GetPublicKeyBytes());

            // The test expects a 64-byte raw public key and a 32-byte hashed secret.
            Assert.Equal(64, alice.GetPublicKeyBytes().Length);
            Assert.Equal(32, aliceSecret.Length);
            Assert.Equal(aliceSecret, bob.GenerateSharedSecretHashed(alice.GetPublicKeyBytes()));
            // A third key paired with bob's public key must give a different secret.
            Assert.NotEqual(aliceSecret, eve.GenerateSharedSecretHashed(bob.GetPublicKeyBytes()));
        }

        [Theory]
        [InlineData("")]
        [InlineData("hello")]
        [InlineData("0000000000000000")]
        [InlineData("A message that runs over several AES blocks.")]
        public void MessageEncryptedByOnePartyIsDecryptedByTheOther(string text)
        {
            var alice = new EcDiffieHellman();
            var bob = new EcDiffieHellman();

            byte[] encrypted = alice.EncryptGCQ(bob.GetPublicKeyBytes(), text);
            byte[] decrypted = bob.DecrypttGCQ(alice.GetPublicKeyBytes(), encrypted);

            Assert.Equal(text, Encoding.UTF8.GetString(decrypted));
        }

        [Fact]
        public void SecureApiAgreesWithServer()
        {
            var client = new EcDiffieHellman();
            byte[] clientBlob = client.GetPublicKeyBytesForSecureAPI();

            // The header is 4 magic bytes plus a 4-byte little-endian length of 66, followed by a
            // 66-byte X and a 66-byte Y: 4+4+66+66=140.
            Assert.Equal(140, clientBlob.Length);
            Assert.Equal("ECK5", Encoding.ASCII.GetString(clientBlob, 0, 4));
            Assert.Equal(66, BitConverter.ToInt32(clientBlob, 4));

            using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP521);
            ECParameters serverKey = server.ExportParameters(false);
            // The server blob reuses the client's 8-byte header. .NET exports P-521 coordinates as
            // 66 bytes each, so the server's X and Y fit the same layout.
            byte[] serverBlob = clientBlob.Take(8).Concat(serverKey.Q.X).Concat(serverKey.Q.Y).ToArray();

            // The client's public point is rebuilt from the blob, with X at bytes 8..74 and Y from
            // byte 74 to the end.
            using var clientKey = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP521,
                Q = new ECPoint { X = clientBlob[8..74], Y = clientBlob[74..] },
            });

            // The expected value is SHA-256 of the raw agreement with nothing prepended or
            // appended, as DeriveKeyFromHash computes it.
            Assert.Equal(server.DeriveKeyFromHash(clientKey.PublicKey, HashAlgorithmName.SHA256),
                client.GenerateSharedSecretSecureAPI(serverBlob));
        }

        [Fact]
        public void ClassicDiffieHellmanPartiesAgree()
        {
            DHParameters group = DHStandardGroups.rfc7919_ffdhe2048;
            var generator = new DHKeyPairGenerator();
            generator.Init(new DHKeyGenerationParameters(new SecureRandom(), group));
            AsymmetricCipherKeyPair a = generator.GenerateKeyPair();
            AsymmetricCipherKeyPair b = generator.GenerateKeyPair();

            // Public values are passed as decimal strings from BigInteger.ToString.
            string aPublic = ((DHPublicKeyParameters) a.Public).Y.ToString();
            string bPublic = ((DHPublicKeyParameters) b.Public).Y.ToString();

            // Each side pairs the other's public value with its own private key, and both results
            // must match.
            Assert.Equal(EcDiffieHellman.ComputeSharedSecret(bPublic, a.Private, group),
                EcDiffieHellman.ComputeSharedSecret(aPublic, b.Private, group));
        }

        [Fact]
        public void AesMatchesDotNetCbcAndDecryptsBack()
        {
            // Bytes 0 to 39 are used, so from offset 8 the key is bytes 8..23 and the IV is bytes
            // 24..39.
            byte[] keyAndIv = Enumerable.Range(0, 40).Select(i => (byte) i).ToArray();
            // The text is 24 bytes, so PKCS7 pads it to 32 bytes, which is two blocks.
            byte[] text = Encoding.ASCII.GetBytes("not aligned to the block");

            using var aes = Aes.Create();
            aes.Key = keyAndIv[8..24];
            byte[] expected = aes.EncryptCbc(text, keyAndIv[24..40], PaddingMode.PKCS7);

            var encryptor = new Aes128Encryptor(keyAndIv, 8);
            Assert.Equal(expected, encryptor.Encrypt(text));
            // Reset must bring back the starting state, or the second ciphertext would differ.
            encryptor.Reset();
            Assert.Equal(expected, encryptor.Encrypt(text));

            var decryptor = new Aes128Decryptor(keyAndIv, 8);
            Assert.Equal(text, decryptor.Decrypt(expected));

            // Block-aligned input that ends like padding keeps all its bytes.
            byte[] aligned = Enumerable.Repeat((byte) 1, 16).ToArray();
            // A 16-byte input gets a full extra PKCS7 block, so the ciphertext is 32 bytes.
            encryptor.Reset();
            decryptor.Reset();
            Assert.Equal(aligned, decryptor.Decrypt(encryptor.Encrypt(aligned)));
            // Fifteen bytes is not a whole block, so decryption must throw.
            Assert.Throws<ArgumentException>(() => decryptor.Decrypt(new byte[15]));
        }
    }
}
