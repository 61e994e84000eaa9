/*
 * Parses DXF text into group-code/value pairs, then walks them as a small state machine. Code 0
 * starts a new entity, code 2 right after SECTION names the current section, and $INSUNITS in
 * HEADER sets the unit code. Any other code becomes a field of the current entity. An entity is
 * kept only when it is flushed inside the ENTITIES section and its type is a line, arc, circle or
 * polyline-family record; other types are counted by name. DxfEntity reads fields back by group
 * code, and UnitScaleToMm turns the unit code into a millimetre factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NestingExpert.Core.Dxf;

public sealed class DxfEntity {
    public string Type;
    public Dictionary<int, List<string>> Fields = new();

    /// <summary>
    /// Returns dflt only when the code is absent or idx is past the stored values. A value that is
    /// present but unparseable gives 0 through ParseNum.
    /// </summary>
    public double Num(int code, int idx = 0, double dflt = 0) {
        return Fields.TryGetValue(code, out List<string> v) && idx < v.Count
            ? DxfReader.ParseNum(v[idx])
            : dflt;
    }

    /// <summary>
    /// Repeated group codes, such as polyline vertex coordinates, come back in file order.
    /// </summary>
    public IReadOnlyList<string> All(int code) {
        return Fields.TryGetValue(code, out List<string> v) ? v : Array.Empty<string>();
    }
}

public sealed class DxfDocument {
    public List<DxfEntity> Entities { get; } = new();
    public Dictionary<string, int> UnsupportedEntities { get; } = new();
    /// <summary>
    /// Code 4 maps to a factor of 1, so files without $INSUNITS are treated as millimetres.
    /// </summary>
    public int InsUnits { get; set; } = 4;

    /// <summary>
    /// For example, code 1 gives 25.4, so 2 drawing units become 50.8 mm. Any unlisted code,
    /// including 0, falls back to 1.
    /// </summary>
    public double UnitScaleToMm {
        get {
            switch (InsUnits) {
                case 1: return 25.4;
                case 2: return 304.8;
                case 4: return 1;
                case 5: return 10;
                case 6: return 1000;
                default: return 1;
            }
        }
    }
}

public static class DxfReader {
    public static DxfDocument Read(string path) {
        using var sr = new StreamReader(path);
        return Parse(sr);
    }

    public static DxfDocument Parse(TextReader reader) {
        var doc = new DxfDocument();
        List<(int Code, string Value)> pairs = ReadPairs(reader);
        string section = null;
        DxfEntity cur = null;
        // Holds the value of the latest code-0 record, so a code 2 names a section only when it
        // directly follows SECTION.
        string lastSection = null;
        for (int i = 0; i < pairs.Count; i++) {
            (int code, string val) = pairs[i];
            // A code-0 record ends the pending entity. It is added only if the section is
            // currently ENTITIES.
            if (code == 0) {
                if (cur != null && section == "ENTITIES") {
                    Add(doc, cur);
                }
                // Section markers and EOF open no entity, so pairs after them are dropped unless
                // handled as a section name or header variable.
                cur = val is "SECTION" or "ENDSEC" or "EOF" ? null : new DxfEntity { Type = val };
                lastSection = val;
                continue;
            }
            if (code == 2 && lastSection == "SECTION") {
                section = val;
                continue;
            }
            if (code == 9 && section == "HEADER") {
                if (val == "$INSUNITS" && i + 1 < pairs.Count) {
                    // Takes the next pair's value whatever its group code. That pair is then
                    // ignored because no entity is open in HEADER.
                    doc.InsUnits = (int)ParseNum(pairs[i + 1].Value);
                }
                continue;
            }
            if (cur != null) {
                if (!cur.Fields.TryGetValue(code, out List<string> vs)) {
                    cur.Fields[code] = vs = new List<string>();
                }
                vs.Add(val);
            }
        }
        // Flushes the last entity when the text ends without a closing code-0 record.
        if (cur != null && section == "ENTITIES") {
            Add(doc, cur);
        }
        return doc;
    }

    static void Add(DxfDocument doc, DxfEntity e) {
        switch (e.Type) {
            case "LINE":
            case "ARC":
            case "CIRCLE":
            case "VERTEX":
            case "SEQEND":
            case "LWPOLYLINE":
            case "POLYLINE":
                doc.Entities.Add(e);
                return;
        }
        // Counts each unsupported type name once per occurrence, for the import warnings.
        if (!doc.UnsupportedEntities.ContainsKey(e.Type)) {
            doc.UnsupportedEntities[e.Type] = 0;
        }
        doc.UnsupportedEntities[e.Type]++;
    }

    static List<(int, string)> ReadPairs(TextReader r) {
        var list = new List<(int, string)>();
        string a;
        // Lines are consumed strictly two at a time. A trailing code line without a value is
        // dropped. A pair whose code line is not an integer is skipped as a whole, which keeps
        // later pairs aligned.
        while ((a = r.ReadLine()) != null) {
            string b = r.ReadLine();
            if (b == null) {
                break;
            }
            if (int.TryParse(a.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int code)) {
                list.Add((code, b.Trim()));
            }
        }
        return list;
    }

    /// <summary>
    /// Uses invariant culture, so only '.' is a decimal separator. Any failure yields 0.
    /// </summary>
    internal static double ParseNum(string s) {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v
            : 0;
    }
}
