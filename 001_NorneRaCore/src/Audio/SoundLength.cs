using System.Buffers.Binary;
using System.Text;

namespace NorneRa.Core.Audio;

/// <summary>
/// Length lookup for real and scrambled sound files. Only the header reads are unusual: a
/// scrambled file looks like noise until its bytes are put back, and the length is either at
/// the front (WAV) or the back (OGG). Read takes only a bounded head and, for OGG, tail, so a
/// whole file is never loaded.
/// </summary>
public static class SoundLength
{
    private const int HeadBytes = 0x10000;
    private const int TailBytes = 0x11800;   // 70 KiB: a max 64 KiB page plus its 282-byte header

    /// <summary>Length of the sound at <paramref name="path"/>, or null if it cannot be determined.</summary>
    public static TimeSpan? Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long fileLength = stream.Length;

            // A file shorter than 64 KiB gives a shorter head, so every parser below must check
            // lengths against the buffer rather than assume 0x10000 bytes.
            byte[] head = new byte[(int)Math.Min(fileLength, HeadBytes)];
            stream.ReadExactly(head);

            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                    return FromWav(head, fileLength);

                // The two scrambled WAV forms differ only in the byte map, so both undo into the
                // same RIFF walk.
                case ".24b": return FromWav(Transform(head, NibbleSwap), fileLength);
                case ".16b": return FromWav(Transform(head, static b => (byte)(b ^ 0x94)), fileLength);

                case ".mp3":
                    return FromMp3(head, fileLength);
                case ".fxp": return FromMp3(Transform(head, NibbleSwap), fileLength);
                case ".ogg":
                    {
                        // Short files give a tail that overlaps or equals the head; the seek then
                        // lands at offset zero.
                        byte[] tail = new byte[(int)Math.Min(fileLength, TailBytes)];
                        stream.Seek(-tail.Length, SeekOrigin.End);
                        stream.ReadExactly(tail);
                        return FromOgg(head, tail);
                    }
                default:
                    return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Returning null here means "length unknown", the same answer as an unsupported
            // extension.
            return null;   // can't know isn't a reason to fail a whole scan
        }
    }

    /// <summary>One length as a human would read it. Minutes:seconds while "seconds" is a long
    /// number to say - 62 s as "1:02", not "62.0 s" - past an hour, hours along with them.</summary>
    public static string Format(TimeSpan length)
    {
        // Under a minute keeps one decimal, e.g. 4.25 s shows as "4.3 s"; from 60 s on, seconds
        // are rounded to whole, e.g. 3725 s shows as "1:02:05".
        if (length.TotalSeconds < 60)
            return $"{length.TotalSeconds:0.0} s";

        long total = (long)Math.Round(length.TotalSeconds);
        return total < 3600 ? $"{total / 60}:{total % 60:D2}"
            : $"{total / 3600}:{total % 3600 / 60:D2}:{total % 60:D2}";
    }

    // ---- scramble forms ------------------------------

    private static byte NibbleSwap(byte b) => (byte)(b << 4 | b >> 4);

    /// <summary>
    /// Returns a new array so the caller's head buffer is left as read.
    /// </summary>
    private static byte[] Transform(byte[] bytes, Func<byte, byte> map)
    {
        var result = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
            result[i] = map(bytes[i]);

        return result;
    }

    // ---- per-format parsers: internal so the tests can hand them crafted bytes ----

    /// <summary>RIFF chunk walk: "fmt" supplies the byte rate, "data" the count of bytes in the file.</summary>
    internal static TimeSpan? FromWav(byte[] head, long fileLength)
    {
        // Returning null on a non-RIFF head means a mislabelled or wrongly unscrambled file yields
        // no length instead of a wrong one.
        if (head.Length < 12 || Encoding.ASCII.GetString(head, 0, 4) != "RIFF"
                             || Encoding.ASCII.GetString(head, 8, 4) != "WAVE")
        {
            return null;
        }

        uint byteRate = 0;
        int position = 12;

        // Declared chunk sizes are untrusted: keep the walk inside both the buffer and the file.
        while (position <= head.Length - 8)
        {
            string id = Encoding.ASCII.GetString(head, position, 4);
            // Reading the size needs 8 bytes, which the loop condition guarantees.
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(position + 4));
            int bodyStart = position + 8;

            // The byte rate sits 8 bytes into "fmt ", so 12 bytes are needed to read it; a "data"
            // chunk seen before "fmt " leaves the rate at 0 and gives null.
            if (id == "fmt " && bodyStart + 12 <= head.Length)
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(bodyStart + 8));
            else if (id == "data")
            {
                // A truncated file declares more data than it holds; e.g. size 1,000,000 with
                // 400,000 bytes left counts 400,000.
                long available = fileLength - bodyStart;
                long bytes = Math.Min(size, available);

                return byteRate == 0 || bytes <= 0 ? null : TimeSpan.FromSeconds((double)bytes / byteRate);
            }

            // Chunks are padded to even sizes, so an odd size of 11 advances 20 bytes. The clamp
            // stops a huge declared size overflowing int and ends the loop.
            position = (int)Math.Min(int.MaxValue, (long)bodyStart + size + size % 2);
        }

        return null;
    }

    // Sample rate and bitrate tables.
    private static readonly int[] Mpeg1Layer3Kbps = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Layer3Kbps = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    /// <summary>
    /// MPEG frame walk. When the first frame is a Xing/Info VBR header (a silent frame
    /// carrying the real frame count), length comes from that count; otherwise length is file
    /// size over bitrate, which is exact for constant-bitrate files.
    /// </summary>
    internal static TimeSpan? FromMp3(byte[] head, long fileLength)
    {
        int position = 0;

        // ID3v2: 10-byte header, then the tag (syncsafe size) must be skipped before any
        // 0xFF candidate - cover art inside it can look like a bogus frame header.
        if (head.Length >= 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
            position = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | (head[9] & 0x7F));

        // Scans byte by byte for the 11-bit frame sync; a candidate that fails the checks is
        // skipped rather than ending the search.
        for (int pos = position; pos + 4 <= head.Length; pos++)
        {
            if (head[pos] != 0xFF || (head[pos + 1] & 0xE0) != 0xE0)
                continue;

            // Version bits: 3 is MPEG-1, 2 is MPEG-2, 0 is MPEG-2.5, 1 is reserved.
            int versionBits = head[pos + 1] >> 3 & 0x03;
            int layerBits   = head[pos + 1] >> 1 & 0x03;
            int bitrateIdx  = head[pos + 2] >> 4;
            int sampleIdx   = head[pos + 2] >> 2 & 0x03;

            // Bitrate index 0 (free format) and 15 are rejected as well, so the table lookups
            // below never read past the 15 entries.
            if (versionBits == 1 || layerBits != 1   // reserved version / not Layer III
                || bitrateIdx == 0 || bitrateIdx == 15 || sampleIdx == 3)
            {
                continue;
            }

            bool mpeg1 = versionBits == 3;
            // MPEG-2 halves and MPEG-2.5 quarters the base rate, e.g. index 0 under MPEG-2.5 gives
            // 11025 Hz.
            int samplesPerSecond = new[] { 44100, 48000, 32000 }[sampleIdx] / (mpeg1 ? 1 : versionBits == 2 ? 2 : 4);
            int samplesPerFrame = mpeg1 ? 1152 : 576;
            int kbps = (mpeg1 ? Mpeg1Layer3Kbps : Mpeg2Layer3Kbps)[bitrateIdx];

            // The side-info region (9 to 32 bytes) sits between the header and a Xing tag.
            bool mono = head[pos + 3] >> 6 == 3;
            // Channel mode 3 is mono, which has a shorter side-info block; the Xing tag offset
            // depends on both version and channel count.
            int xing = pos + 4 + (mpeg1 ? (mono ? 17 : 32) : (mono ? 9 : 17));
            if (xing + 12 <= head.Length
                && Encoding.ASCII.GetString(head, xing, 4) is "Xing" or "Info"
                && (head[xing + 7] & 0x01) != 0)
            {
                long frames = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(xing + 8));
                // E.g. 10,000 MPEG-1 frames at 44100 Hz: 10,000 × 1152 / 44100 ≈ 261.2 s.
                return TimeSpan.FromSeconds(frames * (double)samplesPerFrame / samplesPerSecond);
            }

            long audioBytes = fileLength - pos;
            // Only the first valid frame is used; e.g. 4,000,000 bytes at 128 kbps gives 250 s.
            return audioBytes > 0 ? TimeSpan.FromSeconds(audioBytes * 8.0 / (kbps * 1000)) : null;
        }

        return null;
    }

    /// <summary>
    /// Ogg walk: rate from the codec's identification header (Vorbis: a 4-byte little-endian
    /// rate at offset 12; Opus: always 48 kHz, pre-skip at 10 counted out of the total).
    /// Length from the last page's granule position, found by scanning the tail backwards.
    /// </summary>
    internal static TimeSpan? FromOgg(byte[] head, byte[] tail)
    {
        if (head.Length < 27 || Encoding.ASCII.GetString(head, 0, 4) != "OggS")
            return null;

        // Byte 26 is the page's segment count and the segment table follows the 27-byte header, so
        // the first packet starts after it.
        int bodyStart = 27 + head[26];
        double sampleRate;
        double preSkip = 0;

        if (bodyStart + 16 <= head.Length && head[bodyStart] == 1 && Encoding.ASCII.GetString(head, bodyStart + 1, 6) == "vorbis")
            sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(bodyStart + 12));
        else if (bodyStart + 12 <= head.Length && Encoding.ASCII.GetString(head, bodyStart, 8) == "OpusHead")
        {
            sampleRate = 48000;
            preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(bodyStart + 10));
        }
        else
            return null;

        // Stops 14 bytes short of the end so the granule read at i + 6 stays inside the buffer;
        // the first match from the back is the last page.
        for (int i = tail.Length - 14; i >= 0; i--)
        {
            if (tail[i] != 'O' || tail[i + 1] != 'g' || tail[i + 2] != 'g' || tail[i + 3] != 'S')
                continue;

            long granule = BinaryPrimitives.ReadInt64LittleEndian(tail.AsSpan(i + 6));

            // The granule counts samples at the codec rate; for Opus the pre-skip samples are not
            // played, so they are subtracted.
            return sampleRate > 0 && granule > 0 ? TimeSpan.FromSeconds((granule - preSkip) / sampleRate) : null;
        }

        return null;
    }
}
