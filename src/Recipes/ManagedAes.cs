/*
 * Decrypts AES-CBC data entirely in managed code through the SymmetricAlgorithm and
 * ICryptoTransform contracts. The outer class holds the algorithm settings and builds its lookup
 * tables once, during type initialization, from GF(2^8) arithmetic. CreateDecryptor checks the
 * mode and passes the key, IV and padding mode to a private AesDecryptor. That decryptor expands
 * the key into round keys, then decrypts 16-byte blocks while carrying the CBC chaining value
 * across calls. When padding is in use, TransformBlock holds back the last block so
 * TransformFinalBlock can strip padding at the true end of the stream; a decryptor serves one
 * stream only.
 */
using System;
using System.Security.Cryptography;

namespace Recipes;

/// <summary>
/// Pure managed AES-CBC (decrypt-only) — equivalent to
/// <c>System.Security.Cryptography.Aes.Create()</c> in CBC mode, but without any
/// reliance on the platform cryptography backend.
///
/// Encryption is not implemented here (it throws <see cref="NotSupportedException"/>).
/// <see cref="ICryptoTransform.TransformFinalBlock"/> strips PKCS#7 padding.
/// </summary>
internal sealed class ManagedAes : SymmetricAlgorithm
{
    // ===================== AES block cipher (FIPS-197) =====================

    // S-box and inverse S-box.
    private static readonly byte[] SBox = BuildSBox();
    /// <summary>
    /// Static initializers run in textual order, so SBox is built before this line inverts it;
    /// declaring this field above SBox would pass InvertTable a null array and fail type
    /// initialization.
    /// </summary>
    private static readonly byte[] InverseSBox = InvertTable(SBox);

    // Key-expansion round constants and InvMixColumns tables (9, 11, 13, 14).
    private static readonly byte[] RoundConstants = BuildRoundConstants();
    /// <summary>
    /// The coefficients 9, 11, 13 and 14 are the entries of the InvMixColumns matrix. Precomputing
    /// their products turns each output byte into four table lookups.
    /// </summary>
    private static readonly byte[] Mul9 = BuildMultiplyTable(9);
    private static readonly byte[] Mul11 = BuildMultiplyTable(11);
    private static readonly byte[] Mul13 = BuildMultiplyTable(13);
    private static readonly byte[] Mul14 = BuildMultiplyTable(14);

    /// <summary>
    /// Defaults are a 256-bit key, a 128-bit block, CBC and PKCS7. Legal keys are 128, 192 or 256
    /// bits, matching the 16-, 24- and 32-byte check in AesDecryptor.
    /// </summary>
    public ManagedAes()
    {
        LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        BlockSizeValue = 128;
        KeySizeValue = 256;
        FeedbackSizeValue = 128;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.PKCS7;
    }

    /// <summary>
    /// The base class's parameterless CreateDecryptor calls this with the Key and IV properties.
    /// Only Mode is checked here; AesDecryptor checks the key and IV lengths. The current Padding
    /// value is passed by value, so changing Padding later does not affect a decryptor already
    /// created.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
        if (rgbKey == null) { throw new ArgumentNullException("key"); }
        if (rgbIV == null) { throw new ArgumentNullException("iv"); }
        if (ModeValue != CipherMode.CBC)
        {
            throw new CryptographicException("Only CBC mode is supported.");
        }

        return new AesDecryptor(rgbKey, rgbIV, PaddingValue);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
        throw new NotSupportedException("ManagedAes decrypts only.");
    }

    public override void GenerateIV()
    {
        // The IV is sixteen bytes, one fixed-size block, as CBC requires.
        IVValue = RandomBytes(16);
    }

    public override void GenerateKey()
    {
        // KeySizeValue is in bits, so the default of 256 gives a 32-byte key.
        KeyValue = RandomBytes(KeySizeValue / 8);
    }

    private static byte[] RandomBytes(int length)
    {
        byte[] bytes = new byte[length];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }

    // ---------------- AES S-box derivation (GF(2^8) inverse + affine) ----------------

    /// <summary>
    /// Computes the AES forward S-box: the GF(2^8) multiplicative inverse of each
    /// element followed by the FIPS-197 affine transform.
    /// </summary>
    private static byte[] BuildSBox()
    {
        byte[] table = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            byte inverse = GfInverse((byte)i);
            int value = inverse;
            // Xoring rotations of the inverse by 1 to 4 bits forms the affine transform. The
            // shifts leave bits above bit 7 in the int, and the final byte cast drops them.
            // Example: i = 1 has inverse 1, so value = 1^2^4^8^0x10 = 0x1F, then ^ 0x63 gives
            // 0x7C; i = 0 yields just 0x63.
            value ^= (inverse << 1) | (inverse >> 7);
            value ^= (inverse << 2) | (inverse >> 6);
            value ^= (inverse << 3) | (inverse >> 5);
            value ^= (inverse << 4) | (inverse >> 4);
            value ^= 0x63;
            table[i] = (byte)value;
        }
        return table;
    }

    /// <summary>Multiplicative inverse in GF(2^8); zero maps to zero.</summary>
    private static byte GfInverse(byte value)
    {
        // Zero has no inverse, and the S-box construction maps it to zero. For other values a
        // linear search tries up to 255 candidates, so building the S-box costs about 65,000
        // multiplications, once, during type initialization.
        if (value == 0) { return 0; }
        for (int candidate = 1; candidate < 256; candidate++)
        {
            if (GfMultiply(value, (byte)candidate) == 1) { return (byte)candidate; }
        }
        return 0;
    }

    /// <summary>Computes the FIPS-197 key-expansion round constants 1, 2, 4, ...</summary>
    private static byte[] BuildRoundConstants()
    {
        byte[] table = new byte[10];
        byte value = 1;
        for (int index = 0; index < table.Length; index++)
        {
            table[index] = value;
            // Each constant doubles the previous one in GF(2^8). After 0x80 the carry triggers
            // reduction, so the ninth entry is 0x1b and the tenth 0x36. Ten entries cover the
            // highest index ExpandKey reaches, which is 9 for a 16-byte key.
            value = GfMultiply(value, 2);
        }
        return table;
    }

    /// <summary>Builds a table of `value * factor` over GF(2^8) for `value` in 0..255.</summary>
    private static byte[] BuildMultiplyTable(byte factor)
    {
        byte[] table = new byte[256];
        for (int index = 0; index < 256; index++)
        {
            table[index] = GfMultiply((byte)index, factor);
        }
        return table;
    }

    /// <summary>Multiplication in GF(2^8) modulo the AES field polynomial.</summary>
    private static byte GfMultiply(byte a, byte b)
    {
        int product = a;
        int multiplier = b;
        int result = 0;
        while (multiplier != 0)
        {
            // Shift-and-add: for each set bit of the multiplier, xor in the current shifted
            // multiplicand. Doubling overflows past 8 bits when bit 7 is set, and xoring 0x1b
            // reduces the result modulo x^8+x^4+x^3+x+1, whose x^8 bit the mask has already
            // dropped. Example: 0x80 * 2 skips bit 0, doubles 0x80 to 0x00 ^ 0x1b, then adds 0x1b
            // for bit 1, giving 0x1b.
            if ((multiplier & 1) != 0) { result ^= product; }
            bool carry = (product & 0x80) != 0;
            product = (product << 1) & 0xFF;
            if (carry) { product ^= 0x1b; }
            multiplier >>= 1;
        }
        return (byte)result;
    }

    /// <summary>FIPS-197 inverse S-box = forward S-box permutation.</summary>
    private static byte[] InvertTable(byte[] forward)
    {
        // The inversion is correct only because the forward table is a permutation; any value it
        // never produced would leave its inverse slot at zero.
        byte[] inverse = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            inverse[forward[i]] = (byte)i;
        }
        return inverse;
    }

    // ---------------- Managed ICryptoTransform (decrypt) ----------------

    private sealed class AesDecryptor : ICryptoTransform
    {
        /// <summary>
        /// Holds rounds + 1 sixteen-byte keys laid out one after another, with round r occupying
        /// bytes r*16 to r*16+15.
        /// </summary>
        private readonly byte[] roundKeys;      // expanded round keys
        private readonly int rounds;            // round count (Nr)
        private readonly PaddingMode padding;
        /// <summary>
        /// Starts as a copy of the IV, then holds the previous ciphertext block, including across
        /// TransformBlock calls. Nothing resets it after the final block, which is why
        /// CanReuseTransform is false.
        /// </summary>
        private readonly byte[] chain;          // CBC chaining value
        private bool hasHeldBlock;              // a final block is held back for padding handling
        /// <summary>
        /// These scratch buffers are reused for every block, so one instance holds shared mutable
        /// state and is not suited to concurrent calls.
        /// </summary>
        private readonly byte[] cipherBlock = new byte[16]; // current ciphertext block
        private readonly byte[] plainBlock = new byte[16];  // decrypted block construction
        private readonly byte[] heldBlock = new byte[16];   // held final block

        public AesDecryptor(byte[] key, byte[] iv, PaddingMode padding)
        {
            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            {
                throw new CryptographicException("Invalid key size.");
            }
            if (iv.Length != 16)
            {
                throw new CryptographicException("Invalid initialization vector size.");
            }
            // Nr = key words + 6, so a 16-byte key gives 10 rounds, a 24-byte key 12 and a 32-byte
            // key 14.
            rounds = key.Length / 4 + 6;
            roundKeys = ExpandKey(key, rounds);
            chain = new byte[16];
            // Because the IV is copied, later changes to the caller's array do not alter
            // decryption.
            Buffer.BlockCopy(iv, 0, chain, 0, 16);
            this.padding = padding;
        }

        public bool CanReuseTransform { get { return false; } }
        public bool CanTransformMultipleBlocks { get { return true; } }
        public int InputBlockSize { get { return 16; } }
        public int OutputBlockSize { get { return 16; } }

        public void Dispose()
        {
            Array.Clear(roundKeys, 0, roundKeys.Length);
            Array.Clear(chain, 0, chain.Length);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % 16 != 0)
            {
                throw new CryptographicException("Input length is not a whole number of blocks.");
            }
            // Without this return, the hold-back path below would compute a count of -16 and copy
            // from before inputOffset.
            if (inputCount == 0) { return 0; }

            if (!UsesPadding)
            {
                return DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            }

            // Hold back the final block: PKCS#7 padding cannot be validated/stripped
            // until we know whether this is the last block in the stream.
            int produced = 0;
            // Example: a first call with 48 bytes decrypts 32, holds the last 16 and returns 32. A
            // next call with 32 bytes decrypts the held block, then the first 16 new bytes,
            // returns 32 and holds the new last block. The held block must go first so the CBC
            // chain advances in stream order, and the output buffer needs room for inputCount
            // bytes.
            if (hasHeldBlock)
            {
                produced += DecryptBlocks(heldBlock, 0, 16, outputBuffer, outputOffset);
            }
            produced += DecryptBlocks(inputBuffer, inputOffset, inputCount - 16, outputBuffer, outputOffset + produced);
            Buffer.BlockCopy(inputBuffer, inputOffset + inputCount - 16, heldBlock, 0, 16);
            hasHeldBlock = true;
            return produced;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            int holdback = UsesPadding && hasHeldBlock ? 16 : 0;
            int totalLength = holdback + inputCount;
            // An empty total returns an empty array without any padding check.
            if (totalLength == 0) { return new byte[0]; }

            byte[] full = new byte[totalLength];
            int written = 0;
            if (holdback != 0)
            {
                written += DecryptBlocks(heldBlock, 0, 16, full, 0);
                hasHeldBlock = false;
            }
            if (inputCount != 0)
            {
                // An inputCount that is not a multiple of 16 throws here, from DecryptBlocks.
                DecryptBlocks(inputBuffer, inputOffset, inputCount, full, written);
            }

            // PaddingMode.None and PaddingMode.Zeros both return every decrypted byte, so zero
            // padding stays in the output.
            if (!UsesPadding) { return full; }

            // The final byte is read as the pad length, and a length of 0 or above 16 throws.
            // Example: 16 decrypted bytes ending in 0x04 yield a 12-byte result.
            int padLength = full[full.Length - 1];
            if (padLength <= 0 || padLength > 16 || padLength > full.Length)
            {
                throw new CryptographicException("Invalid padding.");
            }
            byte[] result = new byte[full.Length - padLength];
            Buffer.BlockCopy(full, 0, result, 0, result.Length);
            return result;
        }

        private bool UsesPadding
        {
            // Every mode except None and Zeros counts as padded, so those other modes also get
            // block hold-back and last-byte stripping.
            get { return padding != PaddingMode.None && padding != PaddingMode.Zeros; }
        }

        /// <summary>CBC-decrypt a whole number of blocks. Returns bytes written.</summary>
        private int DecryptBlocks(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % 16 != 0)
            {
                throw new CryptographicException("Input length is not a whole number of blocks.");
            }
            int output = 0;
            for (int offset = 0; offset < inputCount; offset += 16)
            {
                // Snapshot ciphertext, decrypt it, xor with the chaining value,
                // then advance the chaining value with the snapshot (CBC decrypt).
                Buffer.BlockCopy(inputBuffer, inputOffset + offset, cipherBlock, 0, 16);
                // Copying the ciphertext first lets outputBuffer be the same array and range as
                // inputBuffer: the output write overwrites the input, but chain advances from the
                // saved copy.
                Buffer.BlockCopy(cipherBlock, 0, plainBlock, 0, 16);
                DecryptBlock(plainBlock);
                for (int index = 0; index < 16; index++)
                {
                    outputBuffer[outputOffset + output + index] = (byte)(plainBlock[index] ^ chain[index]);
                }
                Buffer.BlockCopy(cipherBlock, 0, chain, 0, 16);
                output += 16;
            }
            return output;
        }

        // ---------------- AES round transforms (decrypt) ----------------

        /// <summary>AES key expansion (FIPS-197 §5.2). Returns the round-key schedule.</summary>
        private static byte[] ExpandKey(byte[] key, int roundCount)
        {
            int keyWords = key.Length / 4;
            // Each word is 4 bytes. The schedule needs 4*(Nr+1) words, for example 44 words (176
            // bytes) for a 16-byte key and 60 words for a 32-byte key.
            int totalWords = 4 * (roundCount + 1);
            byte[] output = new byte[totalWords * 4];
            Buffer.BlockCopy(key, 0, output, 0, key.Length);

            byte[] scratch = new byte[4];
            for (int index = keyWords; index < totalWords; index++)
            {
                Buffer.BlockCopy(output, (index - 1) * 4, scratch, 0, 4);
                // Every keyWords-th word gets RotWord, SubWord and the round constant in one pass:
                // each byte takes the S-box value of its right-hand neighbour, and the first byte
                // wraps to the last. Example: with a 16-byte key, index 4 uses RoundConstants[0]
                // and index 40 uses RoundConstants[9].
                if (index % keyWords == 0)
                {
                    byte rotate = scratch[0];
                    scratch[0] = SBox[scratch[1]];
                    scratch[1] = SBox[scratch[2]];
                    scratch[2] = SBox[scratch[3]];
                    scratch[3] = SBox[rotate];
                    scratch[0] ^= RoundConstants[index / keyWords - 1];
                }
                else if (keyWords > 6 && index % keyWords == 4)
                {
                    for (int argumentIndex = 0; argumentIndex < 4; argumentIndex++)
                    {
                        scratch[argumentIndex] = SBox[scratch[argumentIndex]];
                    }
                }

                // Each new word is the word keyWords places back, xored with the transformed
                // previous word.
                for (int argumentIndex = 0; argumentIndex < 4; argumentIndex++)
                {
                    output[index * 4 + argumentIndex] = (byte)(output[(index - keyWords) * 4 + argumentIndex] ^ scratch[argumentIndex]);
                }
            }
            return output;
        }

        /// <summary>AES inverse cipher (FIPS-197 §5.3).</summary>
        private void DecryptBlock(byte[] state)
        {
            // Round keys are applied in reverse, from Nr down to 0. Because AddRoundKey comes
            // before InvMixColumns inside the loop, the expanded keys are used unchanged. The last
            // round omits InvMixColumns, mirroring the forward cipher's final round.
            AddRoundKey(state, rounds);
            for (int round = rounds - 1; round >= 1; round--)
            {
                InvShiftRows(state);
                InvSubBytes(state);
                AddRoundKey(state, round);
                InvMixColumns(state);
            }
            InvShiftRows(state);
            InvSubBytes(state);
            AddRoundKey(state, 0);
        }

        /// <summary>AddRoundKey: xor the state with the expanded round key.</summary>
        private void AddRoundKey(byte[] state, int round)
        {
            // Round r reads the 16 bytes at r*16; r runs from 0 to rounds, which stays inside the
            // (rounds+1)*16-byte schedule.
            int offset = round * 16;
            for (int index = 0; index < 16; index++)
            {
                state[index] ^= roundKeys[offset + index];
            }
        }

        /// <summary>InvSubBytes: inverse S-box.</summary>
        private static void InvSubBytes(byte[] state)
        {
            for (int index = 0; index < 16; index++)
            {
                state[index] = InverseSBox[state[index]];
            }
        }

        /// <summary>InvShiftRows: undo the AES row left-shifts.</summary>
        private static void InvShiftRows(byte[] state)
        {
            // The state is column-major, with byte index = row + 4*column. Row 1 (1, 5, 9, 13)
            // rotates right by one, row 2 swaps pairs two places apart, and row 3 (3, 7, 11, 15)
            // rotates right by three, which is left by one; row 0 stays put.
            byte temp = state[13];
            state[13] = state[9];
            state[9] = state[5];
            state[5] = state[1];
            state[1] = temp;
            temp = state[2];
            state[2] = state[10];
            state[10] = temp;
            temp = state[6];
            state[6] = state[14];
            state[14] = temp;
            temp = state[3];
            state[3] = state[7];
            state[7] = state[11];
            state[11] = state[15];
            state[15] = temp;
        }

        /// <summary>InvMixColumns: each column is a multiplication in GF(2^8).</summary>
        private static void InvMixColumns(byte[] state)
        {
            for (int column = 0; column < 4; column++)
            {
                // Each column is four consecutive bytes. All four inputs are read before any write
                // because every output byte depends on the whole original column; the coefficient
                // row 14, 11, 13, 9 rotates one place for each output byte.
                int o = column * 4;
                byte a0 = state[o];
                byte a1 = state[o + 1];
                byte a2 = state[o + 2];
                byte a3 = state[o + 3];
                state[o] = (byte)(Mul14[a0] ^ Mul11[a1] ^ Mul13[a2] ^ Mul9[a3]);
                state[o + 1] = (byte)(Mul9[a0] ^ Mul14[a1] ^ Mul11[a2] ^ Mul13[a3]);
                state[o + 2] = (byte)(Mul13[a0] ^ Mul9[a1] ^ Mul14[a2] ^ Mul11[a3]);
                state[o + 3] = (byte)(Mul11[a0] ^ Mul13[a1] ^ Mul9[a2] ^ Mul14[a3]);
            }
        }
    }
}
