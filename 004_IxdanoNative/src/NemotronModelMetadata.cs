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
