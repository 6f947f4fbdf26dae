/*
 * Overlays a status badge icon onto a folder icon frame by frame and caches the result. Read keeps
 * only the 32-bit BMP frames of an ICO file. Compose alpha-blends each base frame with the badge
 * frame of the same size and writes a new ICO. Ensure locates both sources, names the output after
 * their sizes and timestamps, and reuses or rebuilds it in the cache folder.
 */
namespace DalneRix.Core;

/// <summary>
/// Setzt das Status-Symbol (unten rechts) auf ein Ordner-Symbol.
/// Bearbeitet werden nur 32-Bit-BMP-Bilder im ICO; PNG-Einbettungen werden übersprungen.
/// </summary>
public static class IconComposer
{
    sealed record Frame(int Size, byte[] Data);

    static List<Frame> Read(byte[] ico)
    {
        var list = new List<Frame>();
        // Header type 1 means icon; any other type, or data shorter than the header, yields no
        // frames.
        if (ico.Length < 6 || BitConverter.ToUInt16(ico, 2) != 1) return list;
        int count = BitConverter.ToUInt16(ico, 4);
        for (int i = 0; i < count; i++)
        {
            int e = 6 + i * 16;
            if (e + 16 > ico.Length) break;
            int len = BitConverter.ToInt32(ico, e + 8), off = BitConverter.ToInt32(ico, e + 12);
            // Entries pointing outside the data, or too small for a 40-byte bitmap header, are
            // skipped rather than treated as fatal.
            if (off < 0 || len < 40 || off + len > ico.Length) continue;
            var data = new byte[len];
            Buffer.BlockCopy(ico, off, data, 0, len);
            if (data[0] == 0x89 && data[1] == 0x50) continue; // PNG-Einbettung wird übersprungen
            if (BitConverter.ToInt32(data, 0) != 40 || BitConverter.ToUInt16(data, 14) != 32) continue;
            int size = BitConverter.ToInt32(data, 4);
            // ICO bitmaps store double height (colour plus mask), so a 32×32 frame reads height
            // 64. Its pixel data must fit 32 × 32 × 4 bytes after the header.
            if (size <= 0 || size > 256 || BitConverter.ToInt32(data, 8) != size * 2 || 40 + size * size * 4 > len) continue;
            list.Add(new Frame(size, data));
        }
        return list;
    }

    public static byte[] Compose(byte[] baseIco, byte[] badgeIco)
    {
        var frames = Read(baseIco);
        // Two badge frames of the same size make ToDictionary throw; base frames without a badge
        // of matching size pass through unchanged.
        var badges = Read(badgeIco).ToDictionary(f => f.Size);
        var outFrames = new List<byte[]>();
        foreach (var f in frames)
        {
            var d = (byte[])f.Data.Clone();
            if (badges.TryGetValue(f.Size, out var b))
            {
                // Symbol per Alpha-Over überlagern (unten rechts)
                int n = f.Size * f.Size;
                for (int p = 0; p < n; p++)
                {
                    int o = 40 + p * 4; // BGRA
                    int ba = b.Data[o + 3], oa = d[o + 3];
                    if (ba == 0) continue;
                    // With badge alpha 128 over an opaque base, outA = 128 + 255 × 127 / 255 =
                    // 255, and each channel becomes (badge × 128 + base × 127) / 255.
                    int outA = ba + oa * (255 - ba) / 255;
                    if (outA == 0) continue;
                    for (int c = 0; c < 3; c++)
                        d[o + c] = (byte)((b.Data[o + c] * ba + d[o + c] * oa * (255 - ba) / 255) / outA);
                    d[o + 3] = (byte)outA;
                }
            }
            outFrames.Add(d);
        }
        if (outFrames.Count == 0) throw new InvalidDataException("Symbol enthält keine bearbeitbaren Bilder.");
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)outFrames.Count);
        int offset = 6 + 16 * outFrames.Count;
        foreach (var d in outFrames)
        {
            int sz = BitConverter.ToInt32(d, 4);
            // The width and height bytes hold 0 for 256, which sz % 256 produces.
            w.Write((byte)(sz % 256)); w.Write((byte)(sz % 256)); w.Write((byte)0); w.Write((byte)0);
            w.Write((ushort)1); w.Write((ushort)32); w.Write(d.Length); w.Write(offset); offset += d.Length;
        }
        foreach (var d in outFrames) w.Write(d);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Gibt den Pfad des zusammengesetzten Icons im Cache zurück (null, wenn Quelldateien fehlen); veraltete Varianten werden entfernt.</summary>
    public static string? Ensure(string iconDir, string cacheDir, string icon, string state)
    {
        var baseP = Path.Combine(iconDir, (icon.Length > 0 ? icon : "standard") + ".ico");
        var badgeP = Path.Combine(iconDir, "status-" + state + ".ico");
        if (!File.Exists(baseP) || !File.Exists(badgeP)) return null;
        var bi = new FileInfo(baseP); var bi2 = new FileInfo(badgeP);
        // The key combines the lengths and the whole-second modification times of both sources, so
        // editing either file changes the key and the output name.
        string key = (unchecked(bi.Length * 31L + bi.LastWriteTimeUtc.Ticks / 10_000_000) ^ unchecked(bi2.Length * 17L + bi2.LastWriteTimeUtc.Ticks / 10_000_000)).ToString("x");
        var outName = $"{(icon.Length > 0 ? icon : "standard")}-{state}-{key}.ico";
        var outP = Path.Combine(cacheDir, outName);
        if (File.Exists(outP)) return outP;
        Directory.CreateDirectory(cacheDir);
        var result = Compose(File.ReadAllBytes(baseP), File.ReadAllBytes(badgeP));
        // Writing to .tmp first leaves the final name untouched until the whole icon is on disk.
        var tmp = outP + ".tmp"; File.WriteAllBytes(tmp, result); File.Move(tmp, outP, true);
        // Older variants for the same icon and state are deleted, and failures to delete them are
        // ignored.
        foreach (var old in Directory.EnumerateFiles(cacheDir, $"{(icon.Length > 0 ? icon : "standard")}-{state}-*.ico"))
            if (!string.Equals(old, outP, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(old); } catch { } }
        return outP;
    }
}
