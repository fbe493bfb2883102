using System.Buffers.Binary;
using System.IO;

namespace Ixdano.Native;

/// <summary>
/// Reads deterministic metadata from the protobuf header of the exported ONNX
/// encoder.
/// </summary>
public static partial class NemotronModelMetadata
{
    /// <summary>
    /// Only the four chunk sizes listed are accepted; anything else means the folder is not a
    /// supported encoder.
    /// </summary>
    public static int ReadChunkMilliseconds(string encoderPath)
    {
        int value = ReadIntegerMetadata(encoderPath, "chunk_size_ms");
        if (value is not (80 or 160 or 560 or 1120))
        {
            throw new InvalidDataException("The encoder has unsupported Nemotron quality metadata.");
        }
        return value;
    }

    internal static int ReadWindowSizeFrames(string encoderPath) =>
        ReadIntegerMetadata(encoderPath, "window_size");

    /// <summary>
    /// Scans the top-level ModelProto fields for metadata_props (field 14), each a
    /// StringStringEntryProto with key in field 1 and value in field 2, and parses the value of
    /// the first entry named key. Every other field is skipped without being read.
    /// </summary>
    private static int ReadIntegerMetadata(string path, string key)
    {
        using var stream = File.OpenRead(path);
        while (stream.Position < stream.Length)
        {
            var tag = Varint(stream);
            if (tag != (14 << 3 | 2))
            {
                Skip(stream, tag);
                continue;
            }

            var length = checked((long)ReadLength(stream));
            var end = stream.Position + length;
            string? name = null;
            string? value = null;
            while (stream.Position < end)
            {
                var field = Varint(stream);
                if (field is (1 << 3 | 2) or (2 << 3 | 2))
                {
                    var bytes = new byte[ReadLength(stream)];
                    stream.ReadExactly(bytes);
                    if (field == (1 << 3 | 2)) name = System.Text.Encoding.UTF8.GetString(bytes);
                    else value = System.Text.Encoding.UTF8.GetString(bytes);
                }
                else
                {
                    Skip(stream, field);
                }
            }
            // An entry whose last field runs past its declared length is malformed.
            if (stream.Position != end)
            {
                throw new InvalidDataException();
            }
            if (name == key)
            {
                return int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var result)
                    ? result
                    : throw new InvalidDataException($"The encoder's {key} metadata is not an integer.");
            }
        }
        throw new InvalidDataException($"The encoder has no {key} metadata.");
    }

    private static ulong ReadLength(Stream stream)
    {
        var length = Varint(stream);
        // As in Skip, a length past the end of the file is rejected.
        if (length > (ulong)(stream.Length - stream.Position))
        {
            throw new InvalidDataException();
        }
        return length;
    }

    private static void Skip(Stream stream, ulong tag)
    {
        // Field number zero is invalid in protobuf.
        if (tag >> 3 == 0)
        {
            throw new InvalidDataException();
        }

        // Low three bits give the wire type: 0 varint, 1 fixed 64-bit, 2 length-delimited, 5 fixed
        // 32-bit. Group types are rejected.
        var type = tag & 7;
        if (type == 0)
        {
            Varint(stream);
            return;
        }

        ulong length = type switch
        {
            1 => 8UL,
            2 => Varint(stream),
            5 => 4UL,
            _ => throw new InvalidDataException()
        };
        // A length past the end of the file is rejected instead of seeking beyond it.
        if (length > (ulong)(stream.Length - stream.Position))
        {
            throw new InvalidDataException();
        }
        stream.Seek(checked((long)length), SeekOrigin.Current);
    }

    private static ulong Varint(Stream stream)
    {
        ulong value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            int next = stream.ReadByte();
            // The tenth byte may only carry one bit, so values above 64 bits are rejected.
            if (next < 0 || (shift == 63 && next > 1))
            {
                throw new InvalidDataException();
            }
            value |= ((ulong)next & 0x7F) << shift;
            if (next < 0x80)
            {
                return value;
            }
        }
        throw new InvalidDataException();
    }
}
