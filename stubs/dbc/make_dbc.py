#!/usr/bin/env python3
# Stands in for the game client's data files (.dbc): writes small WDBC files from the readable
# sample rows in <slug>.json (tbc, wotlk, cata, mop, legion) to out/<slug>/<file>, the folder
# layout the API reads under EvdaNix:Dbc:RootPath. Each row maps "<field index> <name>" to a value:
# a JSON integer is written as an int32, a number with a decimal point as a float32, and a string
# goes into the string block with the field holding its offset. Fields no row names are zero; the
# record is as wide as the highest index named. The values are made up. TBC has no Achievement.dbc
# (its schema is not Required), so tbc.json leaves it out.
import json
import pathlib
import struct
import sys

here = pathlib.Path(__file__).resolve().parent
out = pathlib.Path(sys.argv[1]) if len(sys.argv) > 1 else here / "out"


def wdbc(rows):
    fields = max(int(k.split()[0]) for row in rows for k in row) + 1
    strings, offsets, records = bytearray(b"\0"), {"": 0}, bytearray()
    for row in rows:
        values = [0] * fields
        for key, value in row.items():
            values[int(key.split()[0])] = value
        for v in values:
            if isinstance(v, str):
                if v not in offsets:
                    offsets[v] = len(strings)
                    strings += v.encode() + b"\0"
                records += struct.pack("<i", offsets[v])
            else:
                records += struct.pack("<f" if isinstance(v, float) else "<i", v)
    return struct.pack("<4s4i", b"WDBC", len(rows), fields, fields * 4, len(strings)) + records + strings


for source in sorted(here.glob("*.json")):
    folder = out / source.stem
    folder.mkdir(parents=True, exist_ok=True)
    for name, rows in json.loads(source.read_text()).items():
        (folder / name).write_bytes(wdbc(rows))
    print(f"{folder}: {len(list(folder.iterdir()))} files")
