/*
 * Writes an SdeData snapshot to a gzip-compressed binary cache and reads it back. Save writes a
 * four-byte tag and a version number, then WriteData emits each section as a count followed by its
 * entries. ReadData must read the same fields in the same order and with the same widths. Any
 * layout change on one side needs the matching change on the other, plus a bump of CurrentVersion.
 * TryLoad turns a wrong tag, a version mismatch or any read failure into a logged warning and a
 * null result, so the caller can rebuild from the raw tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using EveDealer.Core.Util;

namespace EveDealer.Core.Sde;

public static class SdePack
{
    /// <summary>
    /// Any change to the field layout in WriteData/ReadData needs this raised, so that existing
    /// cache files fail the version check in TryLoad and are rebuilt instead of being misread.
    /// </summary>
    public const int CurrentVersion = 1;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("EDPK");

    public static void Save(SdeData data, string path)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The pack is written to a sibling ".tmp" file and only moved onto path after it is
        // complete, so an exception while writing leaves the previous pack (or no pack) rather
        // than a truncated one.
        string temp = path + ".tmp";
        using (var fs = File.Create(temp))
        using (var gzip = new GZipStream(fs, CompressionLevel.Fastest))
        using (var w = new BinaryWriter(gzip, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Magic);
            w.Write(CurrentVersion);
            WriteData(w, data);
        }
        // The using block has ended by here, so the writer, the gzip trailer and the file handle
        // are all flushed and closed before the temp file replaces path.
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>读不到、坏了或版本不对时返回 null（上游负责回落到原始处理）。</summary>
    public static SdeData? TryLoad(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var fs = File.OpenRead(path);
            using var gzip = new GZipStream(fs, CompressionMode.Decompress);
            using var r = new BinaryReader(gzip, Encoding.UTF8, leaveOpen: true);
            byte[] magic = r.ReadBytes(Magic.Length);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length
            // check catches files shorter than the tag.
            if (magic.Length != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
                throw new InvalidDataException("magic 不匹配");
            int version = r.ReadInt32();
            if (version != CurrentVersion)
                throw new InvalidDataException($"版本不匹配：文件 {version}，程序 {CurrentVersion}");
            var data = ReadData(r);
            data.InvalidateIndexes();
            return data;
        }
        catch (Exception ex)
        {
            EveLog.Warn($"SDE 缓存不可用（{ex.Message}），将重新构建。");
            return null;
        }
    }

    // ---------------------------------------------------------------- 序列化

    private static void WriteData(BinaryWriter w, SdeData d)
    {
        // Only the UTC ticks are stored; ReadData rebuilds the value with a zero offset, so the
        // instant survives but any original offset does not.
        w.Write(d.GeneratedUtc.UtcTicks);
        // BinaryWriter.Write(string) rejects null, so optional strings are written as empty and
        // come back as "" rather than null.
        w.Write(d.SourceUrl ?? string.Empty);
        w.Write(d.ReactionsActivityId);

        WriteStringMap(w, d.Categories);
        WriteStringMap(w, d.Groups);
        WriteStringMap(w, d.Factions);
        WriteStringMap(w, d.ActivityNames);

        // Plain int-to-int maps are written in dictionary enumeration order, while the record
        // sections below are sorted by id; ReadData only needs the count followed by the pairs, so
        // order does not affect reading.
        w.Write(d.GroupCategory.Count);
        foreach (var (groupId, categoryId) in d.GroupCategory)
        {
            w.Write(groupId);
            w.Write(categoryId);
        }

        w.Write(d.MarketGroups.Count);
        foreach (var mg in d.MarketGroups.Values.OrderBy(x => x.MarketGroupId))
        {
            w.Write(mg.MarketGroupId);
            // A missing parent is stored as 0, and ReadData turns 0 back into null, so a stored 0
            // always reads as "no parent".
            w.Write(mg.ParentGroupId ?? 0);
            w.Write(mg.Name);
            w.Write(mg.Description ?? string.Empty);
            w.Write(mg.HasTypes);
        }

        w.Write(d.Types.Count);
        // The sequence of writes below is the type record format, read back field by field by the
        // SdeType initializer in ReadData: int id, two strings, three ints, two doubles, an int,
        // two doubles, a bool, four ints, a double.
        foreach (var t in d.Types.Values.OrderBy(x => x.TypeId))
        {
            w.Write(t.TypeId);
            w.Write(t.Name);
            w.Write(t.Description ?? string.Empty);
            w.Write(t.GroupId);
            w.Write(t.CategoryId);
            w.Write(t.MarketGroupId ?? 0);
            w.Write(t.Volume);
            w.Write(t.PackagedVolume);
            w.Write(t.PortionSize);
            w.Write(t.Mass);
            w.Write(t.Capacity);
            w.Write(t.Published);
            w.Write(t.MetaLevel);
            w.Write(t.TechLevel);
            w.Write(t.MetaGroupId);
            w.Write(t.FactionId);
            w.Write(t.BasePrice);
        }

        w.Write(d.Blueprints.Count);
        foreach (var bp in d.Blueprints.Values.OrderBy(x => x.BlueprintTypeId))
        {
            w.Write(bp.BlueprintTypeId);
            w.Write(bp.MaxProductionLimit);
            // Each blueprint nests its own activity count, and each activity carries two material
            // lists (materials then products).
            w.Write(bp.Activities.Count);
            foreach (var act in bp.Activities.Values.OrderBy(x => x.ActivityId))
            {
                w.Write(act.ActivityId);
                w.Write(act.Seconds);
                w.Write(act.Probability);
                WriteMaterials(w, act.Materials);
                WriteMaterials(w, act.Products);
            }
        }

        w.Write(d.BlueprintByProduct.Count);
        foreach (var (product, bpTypeId) in d.BlueprintByProduct)
        {
            w.Write(product);
            w.Write(bpTypeId);
        }

        w.Write(d.TypeMaterials.Count);
        foreach (var (typeId, mats) in d.TypeMaterials)
        {
            w.Write(typeId);
            WriteMaterials(w, mats);
        }

        w.Write(d.Schematics.Count);
        foreach (var s in d.Schematics.Values.OrderBy(x => x.SchematicId))
        {
            w.Write(s.SchematicId);
            w.Write(s.Name);
            w.Write(s.CycleTime);
            WriteMaterials(w, s.Inputs);
            WriteMaterials(w, s.Outputs);
            // Pin type ids are stored as a count followed by that many ints.
            w.Write(s.PinTypeIds.Count);
            foreach (int id in s.PinTypeIds) w.Write(id);
        }

        w.Write(d.NpcCorporations.Count);
        foreach (var c in d.NpcCorporations.Values.OrderBy(x => x.CorporationId))
        {
            w.Write(c.CorporationId);
            w.Write(c.Name);
            w.Write(c.Ticker);
            w.Write(c.FactionId);
        }
    }

    /// <summary>
    /// Layout is count, then key/value pairs; a null value is written as "" and so reads back as
    /// "".
    /// </summary>
    private static void WriteStringMap(BinaryWriter w, Dictionary<int, string> map)
    {
        w.Write(map.Count);
        foreach (var (k, v) in map)
        {
            w.Write(k);
            w.Write(v ?? string.Empty);
        }
    }

    /// <summary>
    /// Layout is count, then TypeId and Quantity per entry; ReadMaterials reads Quantity back as a
    /// 64-bit integer, so both sides must keep that width.
    /// </summary>
    private static void WriteMaterials(BinaryWriter w, List<SdeMaterial> materials)
    {
        w.Write(materials.Count);
        foreach (var m in materials)
        {
            w.Write(m.TypeId);
            w.Write(m.Quantity);
        }
    }

    /// <summary>
    /// Mirrors WriteData section by section; if the stream ends early a read throws, and TryLoad
    /// reports that as an unusable cache.
    /// </summary>
    private static SdeData ReadData(BinaryReader r)
    {
        var d = new SdeData();
        d.GeneratedUtc = new DateTimeOffset(r.ReadInt64(), TimeSpan.Zero);
        d.SourceUrl = r.ReadString();
        d.ReactionsActivityId = r.ReadInt32();

        d.Categories = ReadStringMap(r);
        d.Groups = ReadStringMap(r);
        d.Factions = ReadStringMap(r);
        d.ActivityNames = ReadStringMap(r);

        int groupCategoryCount = r.ReadInt32();
        // Entries are stored with the indexer, so a repeated key keeps the last value instead of
        // throwing.
        d.GroupCategory = new Dictionary<int, int>(groupCategoryCount);
        for (int i = 0; i < groupCategoryCount; i++)
        {
            int groupId = r.ReadInt32();
            d.GroupCategory[groupId] = r.ReadInt32();
        }

        int marketGroupCount = r.ReadInt32();
        d.MarketGroups = new Dictionary<int, SdeMarketGroup>(marketGroupCount);
        for (int i = 0; i < marketGroupCount; i++)
        {
            // Object initializer assignments run in the order written, so these reads consume the
            // stream in exactly the order WriteData wrote the market group fields.
            var mg = new SdeMarketGroup
            {
                MarketGroupId = r.ReadInt32(),
                ParentGroupId = r.ReadInt32(),
                Name = r.ReadString(),
                Description = r.ReadString(),
                HasTypes = r.ReadBoolean(),
            };
            // Undoes the 0-for-null encoding used when writing.
            if (mg.ParentGroupId == 0) mg.ParentGroupId = null;
            d.MarketGroups[mg.MarketGroupId] = mg;
        }

        int typeCount = r.ReadInt32();
        d.Types = new Dictionary<int, SdeType>(typeCount);
        for (int i = 0; i < typeCount; i++)
        {
            var t = new SdeType
            {
                TypeId = r.ReadInt32(),
                Name = r.ReadString(),
                Description = r.ReadString(),
                GroupId = r.ReadInt32(),
                CategoryId = r.ReadInt32(),
                MarketGroupId = r.ReadInt32(),
                Volume = r.ReadDouble(),
                PackagedVolume = r.ReadDouble(),
                PortionSize = r.ReadInt32(),
                Mass = r.ReadDouble(),
                Capacity = r.ReadDouble(),
                Published = r.ReadBoolean(),
                MetaLevel = r.ReadInt32(),
                TechLevel = r.ReadInt32(),
                MetaGroupId = r.ReadInt32(),
                FactionId = r.ReadInt32(),
                BasePrice = r.ReadDouble(),
            };
            // Same 0-for-null reversal as for market group parents.
            if (t.MarketGroupId == 0) t.MarketGroupId = null;
            d.Types[t.TypeId] = t;
        }

        int blueprintCount = r.ReadInt32();
        d.Blueprints = new Dictionary<int, SdeBlueprint>(blueprintCount);
        for (int i = 0; i < blueprintCount; i++)
        {
            var bp = new SdeBlueprint
            {
                BlueprintTypeId = r.ReadInt32(),
                MaxProductionLimit = r.ReadInt32(),
            };
            int actCount = r.ReadInt32();
            for (int k = 0; k < actCount; k++)
            {
                var act = new SdeActivity
                {
                    ActivityId = r.ReadInt32(),
                    Seconds = r.ReadInt32(),
                    Probability = r.ReadDouble(),
                    Materials = ReadMaterials(r),
                    Products = ReadMaterials(r),
                };
                // A repeated ActivityId within one blueprint keeps the last activity read.
                bp.Activities[act.ActivityId] = act;
            }
            d.Blueprints[bp.BlueprintTypeId] = bp;
        }

        int productCount = r.ReadInt32();
        d.BlueprintByProduct = new Dictionary<int, int>(productCount);
        for (int i = 0; i < productCount; i++)
        {
            int product = r.ReadInt32();
            d.BlueprintByProduct[product] = r.ReadInt32();
        }

        int typeMaterialCount = r.ReadInt32();
        d.TypeMaterials = new Dictionary<int, List<SdeMaterial>>(typeMaterialCount);
        for (int i = 0; i < typeMaterialCount; i++)
        {
            int typeId = r.ReadInt32();
            d.TypeMaterials[typeId] = ReadMaterials(r);
        }

        int schematicCount = r.ReadInt32();
        d.Schematics = new Dictionary<int, SdeSchematic>(schematicCount);
        for (int i = 0; i < schematicCount; i++)
        {
            var s = new SdeSchematic
            {
                SchematicId = r.ReadInt32(),
                Name = r.ReadString(),
                CycleTime = r.ReadInt32(),
                Inputs = ReadMaterials(r),
                Outputs = ReadMaterials(r),
            };
            int pinCount = r.ReadInt32();
            // Pins are appended to the list the new SdeSchematic already holds, in the order they
            // were written.
            for (int k = 0; k < pinCount; k++) s.PinTypeIds.Add(r.ReadInt32());
            d.Schematics[s.SchematicId] = s;
        }

        int corporationCount = r.ReadInt32();
        d.NpcCorporations = new Dictionary<int, SdeNpcCorporation>(corporationCount);
        for (int i = 0; i < corporationCount; i++)
        {
            var c = new SdeNpcCorporation
            {
                CorporationId = r.ReadInt32(),
                Name = r.ReadString(),
                Ticker = r.ReadString(),
                FactionId = r.ReadInt32(),
            };
            d.NpcCorporations[c.CorporationId] = c;
        }

        return d;
    }

    private static Dictionary<int, string> ReadStringMap(BinaryReader r)
    {
        int count = r.ReadInt32();
        var map = new Dictionary<int, string>(count);
        for (int i = 0; i < count; i++)
        {
            int k = r.ReadInt32();
            map[k] = r.ReadString();
        }
        return map;
    }

    private static List<SdeMaterial> ReadMaterials(BinaryReader r)
    {
        int count = r.ReadInt32();
        var list = new List<SdeMaterial>(count);
        for (int i = 0; i < count; i++)
            list.Add(new SdeMaterial(r.ReadInt32(), r.ReadInt64()));
        return list;
    }
}
