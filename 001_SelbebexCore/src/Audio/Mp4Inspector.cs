/*
 * Walks ISO base media (MP4) box headers in a byte span. TopLevelBoxes lists the four-character
 * box types at the top level. DurationSeconds finds moov, then mvhd inside it, and divides the
 * movie duration by its timescale. Both stop at the first header that fails validation, which
 * yields null or a shorter list.
 */
using System.Text;

namespace Selbebex.Core.Audio;

public static class Mp4Inspector
{
    public static double? DurationSeconds(ReadOnlySpan<byte> buf)
    {
        var moov = FindBox(buf, "moov"u8, 0, buf.Length);
        if (moov is null)
        {
            return null;
        }

        var mvhd = FindBox(buf, "mvhd"u8, moov.Value.Start, moov.Value.End);
        if (mvhd is null)
        {
            return null;
        }

        int p = mvhd.Value.Start, end = mvhd.Value.End;
        if (p >= end)
        {
            return null;
        }

        // Both versions begin with 4 bytes of version and flags. Version 1 then uses 64-bit
        // creation time, modification time and duration; version 0 uses 32-bit fields.
        ulong timescale, duration0;
        if (buf[p] == 1)
        {
            var tsOff = p + 4 + 8 + 8;
            var durOff = tsOff + 4;
            if (durOff + 8 > end)
            {
                return null;
            }

            timescale = ReadBigEndian(buf, tsOff, 4);
            duration0 = ReadBigEndian(buf, durOff, 8);
        }
        else
        {
            var tsOff = p + 4 + 4 + 4;
            var durOff = tsOff + 4;
            if (durOff + 4 > end)
            {
                return null;
            }

            timescale = ReadBigEndian(buf, tsOff, 4);
            duration0 = ReadBigEndian(buf, durOff, 4);
        }

        // E.g. timescale 1000 and duration 5500 give 5.5 seconds. A zero timescale gives null.
        return timescale == 0 ? null : (double)duration0 / timescale;
    }

    public static List<string> TopLevelBoxes(ReadOnlySpan<byte> buf)
    {
        var boxes = new List<string>();
        int pos = 0, end = buf.Length;
        while (pos + 8 <= end)
        {
            if (!ReadHeader(buf, pos, end, out long totalSize, out int header))
            {
                break;
            }

            boxes.Add(Encoding.ASCII.GetString(buf.Slice(pos + 4, 4)));
            pos += (int)totalSize;
        }

        return boxes;
    }

    private static (int Start, int End)? FindBox(ReadOnlySpan<byte> buf, ReadOnlySpan<byte> target, int start, int end)
    {
        int pos = start;
        while (pos + 8 <= end)
        {
            if (!ReadHeader(buf, pos, end, out long totalSize, out int header))
            {
                break;
            }

            if (buf.Slice(pos + 4, 4).SequenceEqual(target))
            {
                // Returns the payload range, starting after the header and ending at the box's
                // end.
                return (pos + header, pos + (int)totalSize);
            }

            pos += (int)totalSize;
        }

        return null;
    }

    private static bool ReadHeader(ReadOnlySpan<byte> buf, int pos, int end, out long size, out int header)
    {
        // A 32-bit size of 1 means a 64-bit size follows the type, which makes a 16-byte header. A
        // size of 0 means the box runs to the end of the range.
        size = (long)ReadBigEndian(buf, pos, 4);
        if (size == 1)
        {
            if (pos + 16 > end)
            {
                header = 0;
                return false;
            }

            size = (long)ReadBigEndian(buf, pos + 8, 8);
            header = 16;
        }
        else if (size == 0)
        {
            size = end - pos;
            header = 8;
        }
        else
        {
            header = 8;
        }

        // Rejects boxes smaller than their own header or running past end. Because every accepted
        // size is at least 8, each walk step moves forward.
        return size >= header && pos + size <= end;
    }

    private static ulong ReadBigEndian(ReadOnlySpan<byte> buf, int offset, int count)
    {
        ulong value = 0;
        for (var i = 0; i < count; i++)
        {
            value = (value << 8) | buf[offset + i];
        }

        return value;
    }
}
