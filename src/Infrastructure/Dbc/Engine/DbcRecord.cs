/*
 * One fixed-size row of a WDBC file: a run of 4-byte fields read as integers, floats or offsets
 * into the file's string block. Every getter gives the caller's default for a field the row does
 * not have, so one schema can read files of a build that carries fewer columns.
 */
using System.Buffers.Binary;
using System.Text;

namespace EvdaNix.Api.Infrastructure.Dbc.Engine;

public sealed class DbcRecord
{
    private readonly byte[] _data;
    private readonly int _offset;
    private readonly int _fieldCount;
    private readonly int _stringBlock;

    internal DbcRecord(byte[] data, int offset, int fieldCount, int stringBlock)
    {
        _data = data;
        _offset = offset;
        _fieldCount = fieldCount;
        _stringBlock = stringBlock;
    }

    public int GetInt32OrDefault(int field, int defaultValue)
        => field >= 0 && field < _fieldCount
            ? BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_offset + field * 4, 4))
            : defaultValue;

    public float GetFloatOrDefault(int field, float defaultValue)
        => field >= 0 && field < _fieldCount
            ? BinaryPrimitives.ReadSingleLittleEndian(_data.AsSpan(_offset + field * 4, 4))
            : defaultValue;

    /// <summary>
    /// The field is an offset into the string block; a string runs to its zero byte. An offset past
    /// the block's end gives the default, as a missing field does.
    /// </summary>
    public string GetStringOrDefault(int field, string defaultValue)
    {
        var at = GetInt32OrDefault(field, -1);
        if (at < 0 || _stringBlock + at >= _data.Length) return defaultValue;
        var text = _data.AsSpan(_stringBlock + at);
        var end = text.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? text : text[..end]);
    }
}
