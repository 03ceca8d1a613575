/*
 * Implements the Blowfish block cipher with key-dependent P and S tables, plus a chained in-place
 * decryption for byte buffers. The constructor takes the π words that PiWords computes once
 * through the lazy PiTable and copies them into the instance's own arrays. It then folds the key
 * into P and encrypts a running pair, starting at zero, to overwrite every P and S entry.
 * EncryptBlock and DecryptBlock turn 8 bytes into two big-endian words for Encrypt and Decrypt.
 * DecryptChained repeats the Decrypt rounds inline over raw memory and XORs each result with the
 * previous output block.
 */
namespace WoTFileReader.Replay;

using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WoTFileReader.Localization;

/// <summary>
/// Blowfish (Schneier, 1993): 16 Runden über zwei 32-Bit-Hälften, P-Array und vier S-Boxen aus der
/// Nachkommaentwicklung von π. Die Startwerte berechnet <see cref="PiWords"/> mit BigInteger.
/// </summary>
public sealed class Blowfish
{
    /// <summary>
    /// Sixteen round subkeys plus the two final whitening words at indices 16 and 17.
    /// </summary>
    private readonly uint[] p = new uint[18];
    /// <summary>
    /// Four S-boxes of 256 words each, stored one after another; box n starts at index 256·n.
    /// </summary>
    private readonly uint[] s = new uint[4 * 256];

    public Blowfish(ReadOnlySpan<byte> key)
    {
        int length = key.Length;
        // Keys outside 4 to 56 bytes are rejected before any table is touched, so a failed
        // construction leaves no half-initialised state.
        if (length is < 4 or > 56)
            throw new ArgumentException(Tr.L("Blowfish-Schlüssel muss 4 bis 56 Byte lang sein"), nameof(key));

        // Reading Value builds the shared table on first use and reuses it afterwards. Array.Copy
        // gives this instance its own P and S, so the key schedule below never changes the shared
        // table.
        uint[] table = PiTable.Value;
        Array.Copy(table, 0, p, 0, 18);
        Array.Copy(table, 18, s, 0, 4 * 256);

        // j walks the key cyclically across all 18 words. With a 5-byte key, for example, P[0]
        // takes bytes 0–3, and P[1] takes byte 4 and then bytes 0–2.
        int j = 0;
        for (int i = 0; i < 18; i++)
        {
            uint data = 0;
            for (int k = 0; k < 4; k++)
            {
                // Key bytes are packed big-endian, so the first byte lands in the top 8 bits of
                // the word.
                data = (data << 8) | key[j];
                j = (j + 1) % length;
            }
            p[i] ^= data;
        }

        // l and r carry over from one Encrypt to the next. Each output pair is therefore encrypted
        // with the subkeys just written, which makes the order of the two loops matter.
        uint l = 0, r = 0;
        for (int i = 0; i < 18; i += 2)
        {
            Encrypt(ref l, ref r);
            p[i] = l;
            p[i + 1] = r;
        }
        // 1024 S entries take 512 encryptions; together with the 9 for P, the constructor runs 521
        // encryptions.
        for (int i = 0; i < 4 * 256; i += 2)
        {
            Encrypt(ref l, ref r);
            s[i] = l;
            s[i + 1] = r;
        }
    }

    /// <summary>
    /// The round function. Each byte of x, from most to least significant, indexes its own S-box,
    /// and the four looked-up words are combined as ((S0 + S1) XOR S2) + S3.
    /// </summary>
    private uint f(uint x) => ((s[x >> 24] + s[256 + ((x >> 16) & 0xFF)]) ^ s[512 + ((x >> 8) & 0xFF)]) + s[768 + (x & 0xFF)];

    public void Encrypt(ref uint left, ref uint right)
    {
        // Each round XORs a subkey into one half, feeds it through f into the other half, then
        // swaps the halves.
        for (int i = 0; i < 16; i++)
        {
            left ^= p[i];
            right ^= f(left);
            (left, right) = (right, left);
        }
        (left, right) = (right, left);
        // The swap above undoes the last in-loop swap, so the final whitening pairs p[16] with
        // right and p[17] with left.
        right ^= p[16];
        left ^= p[17];
    }

    public void Decrypt(ref uint left, ref uint right)
    {
        // Decrypt runs the same structure as Encrypt with the subkeys in reverse order, 17 down to
        // 2, then whitens with p[1] and p[0]. This inverts Encrypt.
        for (int i = 17; i > 1; i--)
        {
            left ^= p[i];
            right ^= f(left);
            (left, right) = (right, left);
        }
        (left, right) = (right, left);
        right ^= p[1];
        left ^= p[0];
    }

    /// <summary>
    /// Verschlüsseln eines 8-Byte-Blocks (big-endian).
    /// </summary>
    public void EncryptBlock(Span<byte> block)
    {
        // The block must hold at least 8 bytes; only the first 8 are read and overwritten.
        uint l = BinaryPrimitives.ReadUInt32BigEndian(block);
        uint r = BinaryPrimitives.ReadUInt32BigEndian(block[4..]);
        Encrypt(ref l, ref r);
        BinaryPrimitives.WriteUInt32BigEndian(block, l);
        BinaryPrimitives.WriteUInt32BigEndian(block[4..], r);
    }

    public void DecryptBlock(Span<byte> block)
    {
        uint l = BinaryPrimitives.ReadUInt32BigEndian(block);
        uint r = BinaryPrimitives.ReadUInt32BigEndian(block[4..]);
        Decrypt(ref l, ref r);
        BinaryPrimitives.WriteUInt32BigEndian(block, l);
        BinaryPrimitives.WriteUInt32BigEndian(block[4..], r);
    }

    /// <summary>
    /// Entschlüsselt alle vollständigen 8-Byte-Blöcke an Ort und Stelle und verknüpft jedes Ergebnis
    /// per XOR mit dem vorigen Ausgabeblock; vier Blöcke je Durchlauf, der Rest einzeln.
    /// </summary>
    public void DecryptChained(Span<byte> data)
    {
        // Raw references to the first elements let the unrolled code below read P and S through
        // Unsafe.Add without per-access bounds checks.
        ref uint pData = ref MemoryMarshal.GetArrayDataReference(p);
        ref uint sData = ref MemoryMarshal.GetArrayDataReference(s);
        // pData itself is p[0] and p1 is p[1], the final whitening pair.
        uint p1 = Unsafe.Add(ref pData, 1);
        // The chain starts at zero, so the first block's output is its plain decryption. After
        // each block the carries equal that block's output words, which then mask the next block.
        uint carryRight = 0, carryLeft = 0;
        // groupedBlocks rounds the block count down to a multiple of four. For 40 bytes: blocks =
        // 5, groupedBlocks = 4, and one block is left for the single loop. Bytes past the last
        // full block stay unchanged, for example 4 of 20.
        int blocks = data.Length / 8, groupedBlocks = (blocks / 4) * 4, at = 0;
        ref byte cursor = ref MemoryMarshal.GetReference(data);

        while (at < groupedBlocks)
        {
            // These are four independent blocks, (l0,r0), (l1,r1), (l2,r2) and (l3,r3), left
            // word first. Instead of swapping halves, the two words of each pair alternate roles
            // every round.
            uint l0 = load(ref cursor, 0), r0 = load(ref cursor, 4), l1 = load(ref cursor, 8);
            uint r1 = load(ref cursor, 12), l2 = load(ref cursor, 16), r2 = load(ref cursor, 20);
            uint l3 = load(ref cursor, 24), r3 = load(ref cursor, 28);
            // Round order matches Decrypt: subkey 17 first, down to subkey 2. Because the halves
            // are never swapped, the XOR target alternates between l and r from line to line.
            l0 ^= Unsafe.Add(ref pData, 17); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 17); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 17); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 17); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 16); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 16); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 16); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 16); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 15); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 15); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 15); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 15); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 14); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 14); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 14); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 14); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 13); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 13); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 13); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 13); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 12); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 12); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 12); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 12); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 11); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 11); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 11); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 11); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 10); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 10); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 10); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 10); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 9); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 9); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 9); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 9); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 8); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 8); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 8); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 8); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 7); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 7); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 7); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 7); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 6); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 6); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 6); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 6); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 5); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 5); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 5); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 5); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 4); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 4); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 4); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 4); l3 ^= round(ref sData, r3);
            l0 ^= Unsafe.Add(ref pData, 3); r0 ^= round(ref sData, l0);
            l1 ^= Unsafe.Add(ref pData, 3); r1 ^= round(ref sData, l1);
            l2 ^= Unsafe.Add(ref pData, 3); r2 ^= round(ref sData, l2);
            l3 ^= Unsafe.Add(ref pData, 3); r3 ^= round(ref sData, l3);
            r0 ^= Unsafe.Add(ref pData, 2); l0 ^= round(ref sData, r0);
            r1 ^= Unsafe.Add(ref pData, 2); l1 ^= round(ref sData, r1);
            r2 ^= Unsafe.Add(ref pData, 2); l2 ^= round(ref sData, r2);
            r3 ^= Unsafe.Add(ref pData, 2); l3 ^= round(ref sData, r3);
            // These are Decrypt's final steps: the left output word is r0 ^ p[0] and the right is
            // l0 ^ p1. Folding them into the carries XORs them with the previous output. The
            // stores must go in block order, since block 1 is chained to block 0's output.
            carryRight ^= r0 ^ pData; carryLeft ^= l0 ^ p1;
            store(ref cursor, 0, carryRight); store(ref cursor, 4, carryLeft);
            carryRight ^= r1 ^ pData; carryLeft ^= l1 ^ p1;
            store(ref cursor, 8, carryRight); store(ref cursor, 12, carryLeft);
            carryRight ^= r2 ^ pData; carryLeft ^= l2 ^ p1;
            store(ref cursor, 16, carryRight); store(ref cursor, 20, carryLeft);
            carryRight ^= r3 ^ pData; carryLeft ^= l3 ^ p1;
            store(ref cursor, 24, carryRight); store(ref cursor, 28, carryLeft);
            at += 4;
            // The cursor moves past the 32 bytes just written, so loads always read ciphertext
            // that has not been touched yet.
            cursor = ref Unsafe.Add(ref cursor, 32);
        }
        // Handles the remaining 0 to 3 blocks one at a time. carryRight and carryLeft continue
        // from the grouped loop, so the chain runs unbroken across both loops.
        while (at < blocks)
        {
            uint l0 = load(ref cursor, 0), r0 = load(ref cursor, 4);
            l0 ^= Unsafe.Add(ref pData, 17); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 16); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 15); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 14); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 13); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 12); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 11); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 10); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 9); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 8); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 7); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 6); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 5); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 4); l0 ^= round(ref sData, r0);
            l0 ^= Unsafe.Add(ref pData, 3); r0 ^= round(ref sData, l0);
            r0 ^= Unsafe.Add(ref pData, 2); l0 ^= round(ref sData, r0);
            carryRight ^= r0 ^ pData; carryLeft ^= l0 ^ p1;
            store(ref cursor, 0, carryRight); store(ref cursor, 4, carryLeft);
            at++;
            cursor = ref Unsafe.Add(ref cursor, 8);
        }
    }

    /// <summary>
    /// Reads four bytes at any alignment and reverses their order. On a little-endian host this
    /// gives the same word ReadUInt32BigEndian yields in DecryptBlock.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint load(ref byte at, int offset) =>
        BinaryPrimitives.ReverseEndianness(Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref at, offset)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void store(ref byte at, int offset, uint value) =>
        Unsafe.WriteUnaligned(ref Unsafe.Add(ref at, offset), BinaryPrimitives.ReverseEndianness(value));

    /// <summary>
    /// Same computation as f. Each index stays within 0–1023, because a masked byte is at most 255
    /// and the largest box offset is 768.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint round(ref uint s, uint x) =>
        (Unsafe.Add(ref s, (int)(x >> 24)) + Unsafe.Add(ref s, 256 + (int)((x >> 16) & 0xFF))
            ^ Unsafe.Add(ref s, 512 + (int)((x >> 8) & 0xFF))) + Unsafe.Add(ref s, 768 + (int)(x & 0xFF));

    /// <summary>
    /// Die ersten <paramref name="count"/> 32-Bit-Wörter der Nachkommastellen von π – berechnet nach
    /// Machins Formel π = 16·arctan(1/5) − 4·arctan(1/239) mit BigInteger-Festkomma-Arithmetik.
    /// </summary>
    public static uint[] PiWords(int count)
    {
        // Extra low-order bits absorb the rounding error that every truncating division in the
        // series adds. They are shifted away after the sum.
        const int guard = 64;
        int totalBits = 32 * count;
        // Fixed point: a value v is held as v · 2^(totalBits + guard).
        BigInteger scale = BigInteger.One << (totalBits + guard);

        BigInteger atanInverse(int x)
        {
            BigInteger result = BigInteger.Zero;
            // The first term is 1/x. Each step divides the running term by x², so term holds
            // 1/x^n, and the loop ends once it truncates to zero.
            BigInteger term = scale / x;
            BigInteger x2 = x * (BigInteger)x;
            for (int n = 1; !term.IsZero; n += 2)
            {
                BigInteger quotient = term / n;
                // The series alternates in sign. n = 1, 5, 9 have bit 1 clear and are added; n =
                // 3, 7, 11 are subtracted.
                result = (n & 2) == 0 ? result + quotient : result - quotient;
                term /= x2;
            }
            return result;
        }

        BigInteger pi = (16 * atanInverse(5) - 4 * atanInverse(239)) >> guard;
        // Shifting out the guard leaves π · 2^totalBits. Subtracting 3 · 2^totalBits leaves just
        // the fractional part, totalBits bits wide.
        pi -= new BigInteger(3) << totalBits;

        uint[] words = new uint[count];
        // Words are taken from the least significant end and filled backwards. words[0] therefore
        // holds the first 32 fractional bits; with count = 1 it is floor(frac(π) · 2^32).
        for (int i = count - 1; i >= 0; i--)
        {
            words[i] = (uint)(pi & uint.MaxValue);
            pi >>= 32;
        }
        return words;
    }

    /// <summary>
    /// 1042 words: the first 18 seed P and the next 1024 seed the four S-boxes, in the order the
    /// constructor copies them.
    /// </summary>
    private static readonly Lazy<uint[]> PiTable = new(() => PiWords(18 + 4 * 256));
}
