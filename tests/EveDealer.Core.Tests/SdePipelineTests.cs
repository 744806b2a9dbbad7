/*
 * Covers static data from dump text to a saved pack: the MySQL dump parser, SdeBuilder's table
 * rules, and SdePack save and load with its version check. Dump writes a table in mysqldump form,
 * so small hand-written tables pass through the same parser.
 */
using System.IO.Compression;
using System.Text;
using EveDealer.Core.Sde;

namespace EveDealer.Core.Tests;

public class SdePipelineTests
{
    private static string Dump(string table, string columns, string values)
    {
        // Every column is declared varchar, followed by a KEY on the first column. The parser
        // therefore has to skip index lines and take value types from the literals themselves.
        var cols = string.Join(",\n", columns.Split(' ').Select(c => $"  `{c}` varchar(100) DEFAULT NULL"));
        return $"CREATE TABLE `{table}` (\n{cols},\n  KEY `ix` (`{columns.Split(' ')[0]}`)\n) ENGINE=InnoDB DEFAULT CHARSET=utf8;\n" +
               $"INSERT INTO `{table}` VALUES {values};\n";
    }

    /// <summary>
    /// The text 'Rifter\'s Hull' reaches the dump as an escaped quote. The row (587,35,0) has a
    /// zero quantity, and (99,9,587,1) is a reaction product also made by blueprint 691; the
    /// builder resolves both.
    /// </summary>
    private static Dictionary<string, string> Tables() => new()
    {
        ["invCategories"] = Dump("invCategories", "categoryID categoryName", "(4,'Material'),(6,'Ship')"),
        ["invGroups"] = Dump("invGroups", "groupID categoryID groupName", "(18,4,'Mineral'),(25,6,'Frigate')"),
        ["invTypes"] = Dump("invTypes", "typeID groupID typeName volume portionSize published marketGroupID",
            "(34,18,'Tritanium',0.01,1,1,1857),(587,25,'Rifter\\'s Hull',27289.5,0,1,NULL),(16670,18,'Crystalline Carbonide',0.01,100,1,NULL)"),
        ["invTypeMaterials"] = Dump("invTypeMaterials", "typeID materialTypeID quantity", "(587,34,100),(587,35,0)"),
        ["industryActivityProducts"] = Dump("industryActivityProducts", "typeID activityID productTypeID quantity",
            "(691,1,587,1),(46166,9,16670,10000),(99,9,587,1)"),
        ["ramActivities"] = Dump("ramActivities", "activityID activityName", "(1,'Manufacturing'),(9,'Reactions')"),
    };

    [Fact]
    public void DumpTextBuildsDataThatSurvivesThePack()
    {
        var data = SdeBuilder.Build(Tables(), "test://");

        Assert.Equal(4, data.Types[34].CategoryId);
        Assert.Equal("Rifter's Hull", data.Types[587].Name);
        Assert.Equal(1, data.Types[587].PortionSize);          // portionSize 0 → 1
        Assert.Null(data.Types[587].MarketGroupId);
        Assert.Single(data.TypeMaterials[587]);                // quantity 0 dropped
        Assert.Equal(9, data.ReactionsActivityId);             // read from ramActivities, not fixed at 11
        Assert.Equal(691, data.BlueprintByProduct[587]);       // manufacturing wins over the reaction
        Assert.Equal(46166, data.BlueprintByProduct[16670]);

        // The pack is written under the per-process test data root.
        var path = Path.Combine(TestSetup.DataRoot, "unit", "sde.edpack");
        SdePack.Save(data, path);
        var loaded = SdePack.TryLoad(path);

        Assert.NotNull(loaded);
        Assert.Equal(data.Types.Count, loaded.Types.Count);
        Assert.Equal("Rifter's Hull", loaded.Types[587].Name);
        Assert.Null(loaded.Types[587].MarketGroupId);
        Assert.Equal(1857, loaded.Types[34].MarketGroupId);
        Assert.Equal(9, loaded.ReactionsActivityId);
        // Blueprint activities survive the round trip keyed by activity ID, here the reaction
        // activity 9.
        Assert.Equal(10000, loaded.Blueprints[46166].Get(9)!.Products[0].Quantity);
        Assert.Equal(691, loaded.BlueprintByProduct[587]);
        // SearchTypes works on the loaded pack and matches "rif" regardless of case.
        Assert.Equal("Rifter's Hull", loaded.SearchTypes("rif").Single().Name);
    }

    [Fact]
    public void PackOfAnotherVersionOrGarbageIsRefused()
    {
        var path = Path.Combine(TestSetup.DataRoot, "unit", "old.edpack");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest))
        using (var w = new BinaryWriter(gzip, Encoding.UTF8))
        {
            // This pack has the right magic but the next version number, and TryLoad refuses it
            // with null.
            w.Write(Encoding.ASCII.GetBytes("EDPK"));
            w.Write(SdePack.CurrentVersion + 1);
        }
        Assert.Null(SdePack.TryLoad(path));

        // Plain text that is not gzip is also refused with null rather than an exception.
        File.WriteAllText(path, "not a pack");
        Assert.Null(SdePack.TryLoad(path));
    }

    [Fact]
    public void ParserKeepsTypesNullsAndEscapes()
    {
        var dump = MySqlDumpParser.Parse(Dump("t", "a b c d", "(1,NULL,'x\\'y\\\\z',2.5),(2,'',-3,1e3)"));
        var rows = dump.Rows.ToList();

        Assert.Equal(["a", "b", "c", "d"], dump.Columns);
        // Integers come back as long, decimals and exponents as double, NULL as null and '' as an
        // empty string. \' and \\ unescape to ' and \.
        Assert.Equal(new object?[] { 1L, null, "x'y\\z", 2.5 }, rows[0]);
        Assert.Equal(new object?[] { 2L, "", -3L, 1000d }, rows[1]);
        // Without a CREATE TABLE there are no column names, so parsing throws.
        Assert.Throws<InvalidDataException>(() => MySqlDumpParser.Parse("INSERT INTO x VALUES (1);"));
    }
}
