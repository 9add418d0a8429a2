/*
 * Reads a game client WDBC file whole: a 20-byte header (the "WDBC" signature, record count, field
 * count, record size, string block size), then the fixed-size records, then the string block.
 * Fields are 4 bytes wide, so a record has as many fields as the header names and its size holds.
 */
using System.Buffers.Binary;

namespace EvdaNix.Api.Infrastructure.Dbc.Engine;

public static class DbcReader
{
    private const int HeaderSize = 20;

    /// <exception cref="InvalidDataException">The file is no WDBC file or is cut short.</exception>
    public static IReadOnlyList<DbcRecord> Read(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < HeaderSize || !data.AsSpan(0, 4).SequenceEqual("WDBC"u8))
            throw new InvalidDataException($"{path} is not a WDBC file.");

        var header = data.AsSpan(4);
        var count = BinaryPrimitives.ReadInt32LittleEndian(header);
        var fields = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        var size = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        var strings = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        var stringBlock = HeaderSize + (long)count * size;
        if (count < 0 || size < 0 || strings < 0 || stringBlock + strings > data.Length)
            throw new InvalidDataException($"{path} is shorter than its header says.");

        var fieldCount = Math.Min(fields, size / 4);
        var records = new DbcRecord[count];
        for (var i = 0; i < count; i++)
            records[i] = new DbcRecord(data, HeaderSize + i * size, fieldCount, (int)stringBlock);
        return records;
    }
}
