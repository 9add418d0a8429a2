/*
 * Writes small WDBC files for the tests: one file from rows of int, float and string fields, and a
 * root folder holding, for every expansion, a one-row file of each name its schema bundle reads.
 */
using System.Text;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Infrastructure.Dbc;

namespace EvdaNix.Api.Tests;

public static class DbcFiles
{
    public static void Write(string path, params object[][] rows)
    {
        var fields = rows.Max(r => r.Length);
        using var strings = new MemoryStream();
        strings.WriteByte(0);
        using var body = new MemoryStream();
        var w = new BinaryWriter(body);
        foreach (var row in rows)
            for (var i = 0; i < fields; i++)
                switch (i < row.Length ? row[i] : 0)
                {
                    case string s: w.Write((int)strings.Length); strings.Write(Encoding.UTF8.GetBytes(s + "\0")); break;
                    case float f: w.Write(f); break;
                    case var v: w.Write(Convert.ToInt32(v)); break;
                }

        using var file = new BinaryWriter(File.Create(path));
        file.Write("WDBC"u8);
        foreach (var n in new[] { rows.Length, fields, fields * 4, (int)strings.Length }) file.Write(n);
        file.Write(body.ToArray());
        file.Write(strings.ToArray());
    }

    public static string SampleRoot()
    {
        var root = Directory.CreateTempSubdirectory("evdanix-dbc-").FullName;
        foreach (var kind in ExpansionSchema.Ordered)
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, kind.ToUrlSlug())).FullName;
            foreach (var schema in DbcSchemaBundles.For(kind)) Write(Path.Combine(dir, schema.FileName), [1]);
        }
        return root;
    }
}
