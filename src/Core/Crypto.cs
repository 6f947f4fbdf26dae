/*
 * Client-side cryptography: P-256 identities whose ECDH agreement wraps random 32-byte folder
 * keys, HMAC subkeys derived per purpose from each folder key, and AES-GCM sealing of single
 * buffers, file metadata, whole files in 1 MiB blocks and password-protected exports. A folder key
 * comes from NewFolderKey, is wrapped for each recipient by WrapKey and is recovered by UnwrapKey.
 * Path ids, metadata and file contents then use the separate "path", "meta" and "file" subkeys.
 * Metadata and file blocks carry the path id as associated data, so ciphertext opens only under
 * the path id it was sealed for.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalneRix.Core;

public sealed class UserException(string m) : Exception(m);

/// <summary>
/// Alle Kryptografie-Primitive. Der Server sieht davon nur undurchsichtige Bytes.
/// Bekanntes Restrisiko: der Server verteilt Public Keys –
/// ein böswilliger Betreiber könnte sie tauschen (TOFU + Fingerabdruck begrenzen das).
/// </summary>
public static class Crypto
{
    /// <summary>
    /// Plaintext bytes per file block; on disk each block gains a 16-byte tag, and DecryptFile
    /// reads Block + 16 bytes at a time.
    /// </summary>
    public const int Block = 1048576;

    public sealed record Identity(string PrivatePkcs8, string PublicSpki);

    public static Identity NewIdentity()
    {
        using var ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new Identity(Convert.ToBase64String(ec.ExportPkcs8PrivateKey()), Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// The sender (own private key, recipient's public key) and the recipient (own private key,
    /// sender's public key) reach the same ECDH secret. That secret is hashed with SHA-256 and the
    /// fixed label into a 32-byte AES key; any other key pair yields a different key, and UnwrapKey
    /// then fails its tag check.
    /// </summary>
    static byte[] Agree(string myPrivatePkcs8, string theirPublicSpki)
    {
        using var mine = ECDiffieHellman.Create();
        mine.ImportPkcs8PrivateKey(Convert.FromBase64String(myPrivatePkcs8), out _);
        using var theirs = ECDiffieHellman.Create();
        theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String(theirPublicSpki), out _);
        // Per-Ordner-Schlüssel-Umschlag: ECDH + SHA-256-Ableitung, AES-GCM (authentifiziert)
        return mine.DeriveKeyFromHash(theirs.PublicKey, HashAlgorithmName.SHA256, null, "DALNOZO-Transfer/wrap/v1"u8.ToArray());
    }

    /// <summary>
    /// The output is base64 of nonce, tag and ciphertext: 12 + 16 + 32 = 60 bytes for a 32-byte
    /// folder key.
    /// </summary>
    public static string WrapKey(byte[] folderKey, Identity me, string recipientPublic) =>
        Convert.ToBase64String(Seal(Agree(me.PrivatePkcs8, recipientPublic), folderKey, "wrap"u8));
    public static byte[] UnwrapKey(string wrapped, Identity me, string senderPublic) =>
        Open(Agree(me.PrivatePkcs8, senderPublic), Convert.FromBase64String(wrapped), "wrap"u8);

    public static byte[] NewFolderKey() => RandomNumberGenerator.GetBytes(32);

    // Unterschlüssel je Zweck
    static byte[] SubKey(byte[] folderKey, string purpose) =>
        HMACSHA256.HashData(folderKey, Encoding.UTF8.GetBytes("DALNOZO-Transfer/" + purpose));

    // ---- Seal/Open (einzelne Blöcke): 12 nonce | 16 tag | ct ----
    public static byte[] Seal(byte[] key, byte[] plain, ReadOnlySpan<byte> aad)
    {
        // A random 12-byte nonce is drawn for each call; the output is nonce, then tag, then
        // ciphertext as long as the plaintext.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, ct, tag, aad);
        var outb = new byte[12 + 16 + plain.Length];
        nonce.CopyTo(outb, 0); tag.CopyTo(outb, 12); ct.CopyTo(outb, 28);
        return outb;
    }
    public static byte[] Open(byte[] key, byte[] sealedData, ReadOnlySpan<byte> aad)
    {
        // 28 bytes is nonce plus tag, the exact size of a sealed empty buffer; Decrypt throws
        // CryptographicException when the key, the data or the associated data do not match.
        if (sealedData.Length < 28) throw new CryptographicException("Daten zu kurz.");
        var pt = new byte[sealedData.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(28), sealedData.AsSpan(12, 16), pt, aad);
        return pt;
    }

    // ---- Pfade/Metadaten ----
    /// <summary>Normalisiert einen relativen Pfad für LOKALEN Vergleich/Indizierung.</summary>
    public static string NormPath(string rel) =>
        rel.Replace('\\', '/').Trim('/').ToLowerInvariant().Normalize(NormalizationForm.FormC);

    /// <summary>Pfad-Identität je Ordner: HMAC(Ordner-Unterschlüssel, normalisierter Pfad).</summary>
    public static string PathId(byte[] folderKey, string rel) =>
        Convert.ToHexString(HMACSHA256.HashData(SubKey(folderKey, "path"), Encoding.UTF8.GetBytes(NormPath(rel)))).ToLowerInvariant();

    /// <summary>
    /// Because the path id is the associated data, metadata copied onto another path id fails to
    /// open.
    /// </summary>
    public static string SealMeta(byte[] folderKey, string pathId, string json) =>
        Convert.ToBase64String(Seal(SubKey(folderKey, "meta"), Encoding.UTF8.GetBytes(json), Encoding.ASCII.GetBytes(pathId)));
    public static string OpenMeta(byte[] folderKey, string pathId, string sealedB64) =>
        Encoding.UTF8.GetString(Open(SubKey(folderKey, "meta"), Convert.FromBase64String(sealedB64), Encoding.ASCII.GetBytes(pathId)));

    // ---- Dateien: chunked, AEAD-authentifiziert, lokal gehasht (Server weiß nie den Hash) ----
    // Wire-Format einer Datei: "DALNOZO1" | 8 Byte Nonce-Präfix | je Block: ct(≤1MiB) | 16 tag
    //   Nonce = Präfix + 4 Byte Blockindex (big-endian); AAD je Block = pathId + Blockindex(8,LE) + letztBlock(1).
    //   Letzter Block trägt IMMER das Flag letztBlock=1 → Truncation wird erkannt.
    //   Manipulation/Block-Vertauschung ⇒ AEAD schlägt fehl.
    static readonly byte[] FileMagic = "DALNOZO1"u8.ToArray();

    /// <summary>Größe der verschlüsselten Datei für eine gegebene Klartextgröße.</summary>
    public static long EncryptedSize(long plainSize)
    {
        // An empty file still gets one block: 8 magic + 8 prefix + 16 tag = 32 bytes. For
        // 2,621,440 bytes there are 3 blocks, giving 16 + 48 + 2,621,440.
        long blocks = plainSize == 0 ? 1 : (plainSize + Block - 1) / Block;
        return FileMagic.Length + 8 + blocks * 16 + plainSize;
    }

    /// <summary>
    /// The layout is the ASCII path id, an 8-byte block index in machine byte order, then 1 for the
    /// final block or 0 otherwise. Binding the index and the final flag makes reordered blocks, or
    /// a stream cut at a block boundary, fail authentication.
    /// </summary>
    static byte[] BlockAad(string pathId, long idx, bool last)
    {
        var a = new byte[pathId.Length + 9];
        Encoding.ASCII.GetBytes(pathId.AsSpan(), a.AsSpan());
        BitConverter.TryWriteBytes(a.AsSpan(pathId.Length, 8), idx);
        a[^1] = (byte)(last ? 1 : 0);
        return a;
    }

    /// <summary>
    /// The nonce is the file's 8-byte random prefix plus the low 32 bits of the index, big-endian;
    /// index 258 ends in 00 00 01 02.
    /// </summary>
    static byte[] BlockNonce(byte[] prefix, long idx) { var n = new byte[12]; prefix.CopyTo(n, 0); n[8] = (byte)(idx >> 24); n[9] = (byte)(idx >> 16); n[10] = (byte)(idx >> 8); n[11] = (byte)idx; return n; }

    /// <summary>Verschlüsselt src→dst. plainSize vorher bekannt (Upload prüft). Liefert Klartext-Hash (hex).</summary>
    public static string EncryptFile(byte[] folderKey, string pathId, Stream src, Stream dst, long plainSize, CancellationToken ct)
    {
        var fk = SubKey(folderKey, "file");
        // A fresh prefix for each file keeps nonces from repeating across files encrypted under
        // the same file subkey.
        var prefix = RandomNumberGenerator.GetBytes(8);
        dst.Write(FileMagic); dst.Write(prefix);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var gcm = new AesGcm(fk, 16);
        var plain = new byte[Block]; var outb = new byte[Block]; var tag = new byte[16];
        long blocks = plainSize == 0 ? 1 : (plainSize + Block - 1) / Block, readTotal = 0;
        for (long i = 0; i < blocks; i++)
        {
            ct.ThrowIfCancellationRequested();
            var len = (int)Math.Min(Block, plainSize - readTotal);
            int got = 0; while (got < len) { int r = src.Read(plain, got, len - got); if (r <= 0) break; got += r; }
            // A short read means the source shrank below plainSize; the extra ReadByte after the
            // loop catches a source that grew.
            if (got != len) throw new IOException("Die Datei hat sich während des Lesens geändert.");
            readTotal += got; hasher.AppendData(plain, 0, got);
            // Only block blocks - 1 gets the final flag, so the ciphertext is tied to the expected
            // block count.
            gcm.Encrypt(BlockNonce(prefix, i), plain.AsSpan(0, got), outb.AsSpan(0, got), tag, BlockAad(pathId, i, i == blocks - 1));
            dst.Write(outb, 0, got); dst.Write(tag);
        }
        if (src.ReadByte() != -1) throw new IOException("Die Datei hat sich während des Lesens geändert.");
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Entschlüsselt src→dst; wirft bei Manipulation. Liefert Klartext-Hash.</summary>
    public static string DecryptFile(byte[] folderKey, string pathId, Stream src, Stream dst, CancellationToken ct)
    {
        var fk = SubKey(folderKey, "file");
        var head = new byte[16]; src.ReadExactly(head);
        if (!head.AsSpan(0, 8).SequenceEqual(FileMagic)) throw new CryptographicException("Unbekanntes Dateiformat.");
        var prefix = head[8..];
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var gcm = new AesGcm(fk, 16);
        var cbuf = new byte[Block + 16]; var pbuf = new byte[Block];
        long i = 0; bool done;
        do
        {
            ct.ThrowIfCancellationRequested();
            // Fills up to Block + 16 bytes; fewer than the 16 bytes of a tag cannot form a block.
            int got = 0; while (got < cbuf.Length) { int r = src.Read(cbuf, got, cbuf.Length - got); if (r <= 0) break; got += r; }
            if (got < 16) throw new CryptographicException("Datei unvollständig.");
            // A partial block must be the last one. A full block is last only when the stream is
            // at its end, and PeekEnd needs a seekable stream to tell; a wrong guess fails the tag
            // check.
            done = got < cbuf.Length || PeekEnd(src); // letzter Block: nichts mehr folgt
            int n = got - 16;
            gcm.Decrypt(BlockNonce(prefix, i), cbuf.AsSpan(0, n), cbuf.AsSpan(n, 16), pbuf.AsSpan(0, n), BlockAad(pathId, i, done));
            // Blocks before a failing one have already been written to dst when the exception
            // propagates.
            hasher.AppendData(pbuf, 0, n); dst.Write(pbuf, 0, n);
            i++;
        } while (!done);
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    static bool PeekEnd(Stream s) => s.CanSeek ? s.Position >= s.Length : throw new NotSupportedException("Stream muss Seek unterstützen.");

    /// <summary>SHA-256 einer LOKALEN Datei (für Drift-Check bei renderbaren Formaten).</summary>
    public static string Sha256File(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // ---- Konto-Sicherung (Identität + Schlüssel, passwortverschlüsselt) ----
    static readonly byte[] ExportMagic = "BIUEXP01"u8.ToArray();
    public static byte[] EncryptExport(byte[] plain, string password)
    {
        // The layout is an 8-byte magic, a 16-byte salt, then Seal output using the magic as
        // associated data. PBKDF2-SHA256 at 300,000 iterations derives the 32-byte key.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 300_000, HashAlgorithmName.SHA256, 32);
        return ExportMagic.Concat(salt).Concat(Seal(key, plain, ExportMagic)).ToArray();
    }
    public static byte[] DecryptExport(byte[] data, string password)
    {
        // 52 bytes = magic + salt + an empty sealed payload. A wrong password and corrupted data
        // raise the same InvalidDataException, since GCM cannot tell them apart.
        if (data.Length < 8 + 16 + 28 || !data.AsSpan(0, 8).SequenceEqual(ExportMagic)) throw new InvalidDataException("Das ist keine DALNOZO-Transfer-Sicherungsdatei.");
        var key = Rfc2898DeriveBytes.Pbkdf2(password, data[8..24], 300_000, HashAlgorithmName.SHA256, 32);
        try { return Open(key, data[24..], ExportMagic); }
        catch (CryptographicException) { throw new InvalidDataException("Das Passwort ist falsch oder die Datei ist beschädigt."); }
    }

    /// <summary>Menschenlesbarer Fingerabdruck eines Public Keys (TOFU-Vergleich).</summary>
    public static string Fingerprint(string publicSpki)
    {
        // Takes the first 6 bytes of SHA-256 over the decoded SPKI and shows them as three
        // space-separated groups of four uppercase hex digits.
        var h = SHA256.HashData(Convert.FromBase64String(publicSpki));
        return string.Join(" ", Enumerable.Range(0, 3).Select(i => Convert.ToHexString(h, i * 2, 2)));
    }
}
