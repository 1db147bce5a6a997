/*
 * Provides AES-128 in CBC mode over a BouncyCastle block cipher, adding PKCS#7-style padding on
 * encryption and stripping it on decryption. AesUtils builds the key-and-IV parameters that both
 * classes hand to their cipher at construction, and rounds lengths up to whole blocks. Each
 * encryptor or decryptor holds one initialised CBC cipher whose chaining state carries over
 * between calls, so Reset is what returns it to the starting IV.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PRIBEVIO.Security
{
    internal static class AesUtils
    {
        /// <summary>
        /// Serves as both key size and IV size: 16 bytes gives AES-128 and matches the AES block
        /// size that a CBC IV must have.
        /// </summary>
        internal const int KeyLength = 16;

        internal static ParametersWithIV MakeParams(byte[] keyBytes, int keyOffset,
          byte[] ivBytes, int ivOffset)
        {
            // Debug-only checks that a full 16-byte key and IV lie within the buffers; they are
            // compiled out of release builds.
            System.Diagnostics.Debug.Assert(keyOffset + KeyLength <= keyBytes.Length);
            System.Diagnostics.Debug.Assert(ivOffset + KeyLength <= ivBytes.Length);

            KeyParameter kp = new KeyParameter(keyBytes, keyOffset, KeyLength);
            ParametersWithIV piv = new ParametersWithIV(kp, ivBytes, ivOffset,
              KeyLength);
            return piv;
        }

        /// <summary>
        /// Rounds size up to the next multiple of blockSize: 21 with 16 gives r = 1, the remainder
        /// bumps it to 2, result 32; an exact 32 stays 32.
        /// </summary>
        internal static int AlignToBlockSize(int size, int blockSize)
        {
            int r = size / blockSize;
            if (size % blockSize != 0)
            {
                ++r;
            }
            return r * blockSize;
        }
    }

    public sealed class Aes128Encryptor
    {
        CbcBlockCipher aesEncrypt;

        public Aes128Encryptor(byte[] keyBytes, int keyOffset,
          byte[] ivBytes, int ivOffset)
        {
            ParametersWithIV piv = AesUtils.MakeParams(keyBytes, keyOffset,
              ivBytes, ivOffset);

            aesEncrypt = new CbcBlockCipher(new AesEngine());
            aesEncrypt.Init(true, piv);
        }

        public Aes128Encryptor(byte[] keyBytes, byte[] ivBytes)
          : this(keyBytes, 0, ivBytes, 0)
        {
        }

        /// <summary>
        /// Takes the key from the 16 bytes at offset and the IV from the 16 right after, so the
        /// buffer needs offset + 32 bytes, such as a 32-byte SHA-256 hash split into key then IV.
        /// </summary>
        public Aes128Encryptor(byte[] keyAndIvBytes, int offset)
          : this(keyAndIvBytes, offset,
        keyAndIvBytes, offset + AesUtils.KeyLength)
        {
        }

        public Aes128Encryptor(byte[] keyAndIvBytes)
          : this(keyAndIvBytes, 0)
        {
        }

        public byte[] Encrypt(byte[] input,
          int inputOffset, int inputLength)
        {
            System.Diagnostics.Debug.Assert(
              inputOffset + inputLength <= input.Length);

            int blockSize = aesEncrypt.GetBlockSize();
            // Sizing for inputLength + 1 guarantees at least one pad byte: 20 bytes gives 32, and
            // an exact 16 also gives 32, so a whole block of padding follows.
            byte[] results = new byte[AesUtils.AlignToBlockSize(inputLength + 1,
              blockSize)];

            int offset = 0;
            // Encrypts every block but the last straight from the input; the last is built
            // separately because it holds the tail plus the padding.
            while (offset < results.Length - blockSize)
            {
                aesEncrypt.ProcessBlock(
                  input, inputOffset + offset,
                  results, offset);

                offset += blockSize;
            }

            // Final block is special.
            int remains = inputLength - offset;
            byte[] lastIn = new byte[blockSize];
            Array.Copy(input, inputOffset + offset, lastIn, 0, remains);

            // Pad count is the room left in the last block, 1 to blockSize here: with 20 input
            // bytes, remains is 4 and twelve bytes of value 12 are appended.
            int padValue = blockSize - remains;
            System.Diagnostics.Debug.Assert(padValue >= 0);

            if (padValue > 0)
            {
                byte pad = (byte)padValue;
                while (remains < blockSize)
                {
                    lastIn[remains] = pad;
                    ++remains;
                }
            }

            aesEncrypt.ProcessBlock(lastIn, 0, results, offset);
            return results;
        }

        public byte[] Encrypt(byte[] inputBytes)
        {
            return Encrypt(inputBytes, 0, inputBytes.Length);
        }

        /// <summary>
        /// Restores the cipher's starting IV so the next Encrypt chains from it rather than from
        /// the previous ciphertext block.
        /// </summary>
        public void Reset()
        {
            aesEncrypt.Reset();
        }
    }

    public sealed class Aes128Decryptor
    {
        CbcBlockCipher aesDecrypt;

        public Aes128Decryptor(byte[] keyBytes, int keyOffset,
          byte[] ivBytes, int ivOffset)
        {
            ParametersWithIV piv = AesUtils.MakeParams(keyBytes, keyOffset,
              ivBytes, ivOffset);

            aesDecrypt = new CbcBlockCipher(new AesEngine());
            aesDecrypt.Init(false, piv);
        }

        public Aes128Decryptor(byte[] keyBytes, byte[] ivBytes)
          : this(keyBytes, 0, ivBytes, 0)
        {
        }

        public Aes128Decryptor(byte[] keyAndIvBytes, int offset)
          : this(keyAndIvBytes, offset,
        keyAndIvBytes, offset + AesUtils.KeyLength)
        {
        }

        public Aes128Decryptor(byte[] keyAndIvBytes)
          : this(keyAndIvBytes, 0)
        {
        }

        public byte[] Decrypt(byte[] input,
          int inputOffset, int inputLength)
        {
            System.Diagnostics.Debug.Assert(
              inputOffset + inputLength <= input.Length);

            int blockSize = aesDecrypt.GetBlockSize();
            // CBC works only on whole blocks, so a partial final block is refused before anything
            // is decrypted.
            if (inputLength % blockSize != 0)
            {
                throw new ArgumentException(
                  "Input length must be a multiple of block size",
                  "inputLength");
            }

            byte[] results = new byte[inputLength];


            for (int offset = 0; offset < inputLength; offset += blockSize)
            {
                aesDecrypt.ProcessBlock(
                  input, inputOffset + offset,
                  results, offset);
            }

            // Unpad the results buffer: last byte has the padding
            // amount (1-16).  Just look at the last byte.

            byte lastByte = results[results.Length - 1];
            // Padding is accepted only if the last byte is at most the block size and the final
            // lastByte bytes all equal it; otherwise the plaintext is returned as is. A last byte
            // of 0 passes with nothing removed.
            bool hasPadding = lastByte <= blockSize;
            for (int i = 0; hasPadding && i < lastByte; ++i)
            {
                if (results[results.Length - 1 - i] != lastByte)
                {
                    hasPadding = false;
                    break;
                }
            }

            if (hasPadding)
            {
                // Drops the pad bytes: a 32-byte result ending in twelve 0x0C bytes shrinks to 20.
                Array.Resize(ref results, results.Length - lastByte);
            }

            return results;
        }

        public byte[] Decrypt(byte[] input)
        {
            return Decrypt(input, 0, input.Length);
        }

        public void Reset()
        {
            aesDecrypt.Reset();
        }
    }

}
