/*
 * Reads and writes the blob a map table keeps in its ZDO. Load decompresses the blob, and Parse
 * splits it into the raw explored-area bytes and a list of markers. Write puts those bytes back
 * unchanged in front of the re-serialized markers, and Save compresses the result and sends it
 * through the table's RPC. Keeping the header as raw bytes means exploration round-trips without
 * being decoded and encoded again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// The shared map stored on a map table: the explored area is kept byte for
// byte as a header, followed by the markers.
internal class TableMarker
{
    public long Owner;
    public string Name;
    public Vector3 Pos;
    public Minimap.PinType Type;
    public bool Checked;
    public string Author;

    public TableMarker Clone()
    {
        return (TableMarker)MemberwiseClone();
    }

    // Same owner and practically the same position.
    public bool SameMarker(TableMarker other)
    {
        // 0.01 is a squared distance, so positions match within 0.1 m.
        return Owner == other.Owner && (Pos - other.Pos).sqrMagnitude < 0.01f;
    }

    public bool SameContent(TableMarker other)
    {
        return Name == other.Name && Type == other.Type && Checked == other.Checked;
    }
}

internal class TableData
{
    public Version.SharedMap Version;
    public byte[] Header; // exploration overlay
    public List<TableMarker> Markers = new List<TableMarker>();

    private static readonly Func<Minimap, ZPackage, Version.SharedMap, List<bool>> ReadExploredArray =
        AccessTools.MethodDelegate<Func<Minimap, ZPackage, Version.SharedMap, List<bool>>>(
            AccessTools.Method(typeof(Minimap), "ReadExploredArray"));

    public static TableData Parse(byte[] data, Minimap map)
    {
        if (data == null || map == null)
        {
            return null;
        }

        var pkg = new ZPackage(data);
        // The first int is the format version; versions below 2 are rejected.
        var parsed = new TableData { Version = (Version.SharedMap)pkg.ReadInt() };
        if ((int)parsed.Version < 2)
        {
            return null;
        }

        // ReadExploredArray moves pkg past the explored area, and a null result rejects the blob.
        if (ReadExploredArray(map, pkg, parsed.Version) == null)
        {
            return null;
        }

        // The read position is now the header length, version int included, and is used to copy
        // those bytes verbatim.
        int header = pkg.GetPos();
        parsed.Header = new byte[header];
        Buffer.BlockCopy(data, 0, parsed.Header, 0, header);

        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            parsed.Markers.Add(new TableMarker
            {
                Owner = pkg.ReadLong(),
                Name = pkg.ReadString(),
                Pos = pkg.ReadVector3(),
                Type = (Minimap.PinType)pkg.ReadInt(),
                Checked = pkg.ReadBool(),
                Author = (int)parsed.Version >= 3 ? pkg.ReadString() : ""
            });
        }

        return parsed;
    }

    public static TableData Load(MapTable table, Minimap map)
    {
        byte[] data = table.GetComponent<ZNetView>()?.GetZDO()?.GetByteArray(ZDOVars.s_data);
        return data != null ? Parse(Utils.Decompress(data), map) : null;
    }

    public byte[] Write()
    {
        var pkg = new ZPackage();
        pkg.Write(Markers.Count);
        foreach (TableMarker marker in Markers)
        {
            pkg.Write(marker.Owner);
            pkg.Write(marker.Name);
            pkg.Write(marker.Pos);
            pkg.Write((int)marker.Type);
            pkg.Write(marker.Checked);
            // Mirrors Parse: the author is written only when the stored version reads it back.
            if ((int)Version >= 3)
            {
                pkg.Write(marker.Author ?? "");
            }
        }

        byte[] markers = pkg.GetArray();
        // Header first, then the markers, which gives the same layout Parse expects.
        var data = new byte[Header.Length + markers.Length];
        Buffer.BlockCopy(Header, 0, data, 0, Header.Length);
        Buffer.BlockCopy(markers, 0, data, Header.Length, markers.Length);
        return data;
    }

    // Sent through the table's MapData RPC.
    public void Save(MapTable table)
    {
        ZNetView view = table.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.InvokeRPC("MapData", new ZPackage(Utils.Compress(Write())));
        }
    }
}
