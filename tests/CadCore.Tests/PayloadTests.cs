/*
 * Checks the dictionaries and records handed on to callers. EntityDetailBuilder resolves requested
 * handles through a CadIndex into per-entity payloads with resolved colors, rounded coordinates
 * and dynamic properties. DynamicPropPlanner checks requested values against a block's dynamic
 * properties and attributes and reports each rejection. BlockDefinitionView summarises a
 * definition's children and caps its listing through PlanFor, and OverviewBuilder counts layers,
 * blocks, texts and unsupported entities across an index.
 */
using NetTopologySuite.Geometries;

namespace CadCore.Tests;

/// <summary>The payloads a caller sends on: entity details, block definitions, dynamic properties, overview.</summary>
public class PayloadTests
{
    /// <summary>
    /// Shared properties cover four cases: a value needing rounding with numeric choices and a
    /// padded description, a string choice list, a read-only point, and one with an empty name.
    /// </summary>
    private static readonly DynamicProp[] DoorProps =
    {
        new("Genislik", 90.00049, Choices: new object[] { 80.0, 90.0, 100.0 }, Description: "  Kapı genişliği "),
        new("Yon", "Sol", Choices: new object[] { "Sol", "Sag" }),
        new("Origin", new[] { 1.23456, 2.0 }, ReadOnly: true),
        new("", 5.0),
    };

    [Fact]
    public void EntityDetailBuilder_BuildsPayloadsInRequestOrder()
    {
        var door = K.Block("2A", "KAPI", 10.00049, 5, layer: "KAPI") with
        {
            ColorIndex = 256, Attributes = new Dictionary<string, string> { ["NO"] = "1" }, DynamicProperties = DoorProps,
        };
        var index = new CadIndex(new[] { K.Line("1A", 0, 0, 3, 4, "DUVAR") with { ColorIndex = 1, Linetype = "DASHED", LineWeight = 25 }, door });
        // The requested order is kept; 'zz' is unknown and '1a' repeats '1A', so both are dropped.
        // Only handles in the last set get a pending key.
        var list = EntityDetailBuilder.Build(index, new[] { "2A", "zz", "1A", "1a" }, new[] { K.Layer("kapi", color: 3) }, new HashSet<string> { "1A" });
        Assert.Equal(new[] { "2A", "1A" }, list.Select(d => d["handle"]));
        var d0 = list[0];
        // ColorIndex 256 takes the layer's color, and the layer supplied as 'kapi' with color 3
        // (green) matches the block's layer 'KAPI'.
        Assert.Equal(("BlockReference", "KAPI", "green"), (d0["type"], d0["name"], d0["color"]));
        // Coordinates are rounded, so 10.00049 becomes 10.
        Assert.Equal(new[] { 10.0, 5.0 }, d0["position"]);
        Assert.False(d0.ContainsKey("pending"));
        var dyn = Assert.IsType<Dictionary<string, object?>>(d0["dynamic_properties"]);
        Assert.Equal(90.0, dyn["Genislik"]);
        // 1.23456 becomes 1.235, read-only names are collected in a list, and descriptions are
        // trimmed.
        Assert.Equal(new[] { 1.235, 2.0 }, dyn["Origin"]);
        Assert.Equal(new List<string> { "Origin" }, d0["dynamic_readonly"]);
        Assert.Equal("Kapı genişliği", ((Dictionary<string, object?>)d0["dynamic_property_descriptions"]!)["Genislik"]);
        var d1 = list[1];
        // Color index 1 gives red; linetype and line weight pass through unchanged.
        Assert.Equal((true, "red", "DASHED", (short)25), (d1["pending"], d1["color"], d1["linetype"], d1["line_weight"]));
        Assert.Equal(new[] { 3.0, 4.0 }, d1["end"]);

        // Describe works from bare entities without an index or a layer table.
        var described = EntityDetailBuilder.Describe(new[] { K.Poly("P", true, "0", 0, 0, 1, 0, 1, 1), K.Text("T", "A", 1, 2), K.Circle("C", 1, 1, 0.5) });
        Assert.Equal(true, described[0]["closed"]);
        Assert.Equal(("A", 2.5), (described[1]["text"], described[1]["height"]));
        Assert.Equal(0.5, described[2]["radius"]);
        // No color key is written for an entity built without a color.
        Assert.False(described[2].ContainsKey("color"));

        // A list holding only an empty-named property gives no payload, and so does null.
        Assert.Null(EntityDetailBuilder.BuildDynamicPayload(new[] { new DynamicProp("", 1.0) }));
        Assert.Null(EntityDetailBuilder.BuildDynamicPayload(null));
        var payload = EntityDetailBuilder.BuildDynamicPayload(DoorProps.Skip(1).Take(1).ToList())!;
        // ReadOnly is null rather than an empty list when no property is read-only.
        Assert.Null(payload.ReadOnly);
        Assert.Equal(new object[] { "Sol", "Sag" }, (object[])payload.Choices!["Yon"]);
    }

    [Fact]
    public void DynamicPropPlanner_PlansOnlyAcceptedValues()
    {
        // Names match regardless of case ('genislik'). The string '100' is accepted against the
        // numeric choice 100 and is planned exactly as given.
        var plan = DynamicPropPlanner.Plan(DoorProps, new Dictionary<string, object>
        {
            ["genislik"] = "100", ["Yon"] = "orta", ["Origin"] = 1.0, ["Boy"] = 3.0,
        });
        Assert.Equal(new[] { new DynamicPropAssignment("Genislik", "100") }, plan.Apply);
        // Errors follow the request order. A value outside the choices lists those choices, a
        // read-only property is refused, and an unknown name lists every property in declaration
        // order, the empty name included.
        Assert.Equal(new[]
        {
            "'Yon': 'orta' kabul edilen bir değer değil. Seçenekler: Sol, Sag.",
            "'Origin': salt-okunur parametre, değeri değiştirilemez.",
            "'Boy': böyle bir dinamik parametre yok. Mevcut olanlar: 'Genislik', 'Yon', 'Origin', ''.",
        }, plan.Errors);
        // A block with no dynamic properties gets a static-block error for the key, and an empty
        // request yields no errors.
        var stat = DynamicPropPlanner.Plan(Array.Empty<DynamicProp>(), new Dictionary<string, object> { ["X"] = 1 });
        Assert.Equal(new[] { "'X': bu blok dinamik parametre taşımıyor (statik blok)." }, stat.Errors);
        Assert.Empty(DynamicPropPlanner.Plan(DoorProps, new Dictionary<string, object>()).Errors);
    }

    [Fact]
    public void DynamicPropPlanner_RoutesToDynamicOrAttribute()
    {
        // Route sends each key to a dynamic property or an attribute by case-insensitive name and
        // returns the canonical name. Attribute values become strings, so 12.5 becomes '12.5'.
        var r = DynamicPropPlanner.Route(DoorProps, new Dictionary<string, string> { ["NO"] = "1" },
            new Dictionary<string, object> { ["yon"] = "Sag", ["no"] = 12.5, ["X"] = 1 });
        Assert.Equal("Sag", r.Dynamic!["Yon"]);
        Assert.Equal("12.5", r.Attributes!["NO"]);
        Assert.Equal(new Dictionary<string, string> { ["Yon"] = "dynamic", ["NO"] = "attribute" }, r.Resolved);
        Assert.Equal(new[] { "'X': ne dinamik parametre ne attribute (parametreler: 'Genislik', 'Yon', 'Origin', ''; attribute'lar: 'NO')." }, r.Errors);
        // With neither dynamic properties nor attributes, a shorter message is given.
        var bare = DynamicPropPlanner.Route(Array.Empty<DynamicProp>(), new Dictionary<string, string>(), new Dictionary<string, object> { ["X"] = 1 });
        Assert.Equal(new[] { "'X': bu blokta ne dinamik parametre ne attribute var." }, bare.Errors);
    }

    [Fact]
    public void BlockDefinitionView_BuildsCountsBoxListingAndAttdefs()
    {
        // The children are two lines, an attribute definition, and two nested inserts whose names
        // differ only in case; the second insert has an empty envelope.
        var children = new List<BlockChild>
        {
            new("LINE", new Envelope(0, 10, 0, 1)), new("LINE", new Envelope(0, 10, 5, 6)),
            new("ATTDEF", new Envelope(2, 4, 2, 3), AttributeDefinition: new BlockAttDef("NO", "Numara", "1", Invisible: true)),
            new("INSERT", new Envelope(-2, 0, 0, 2), NestedBlockName: "vida"), new("INSERT", new Envelope(), NestedBlockName: "VIDA"),
        };
        var details = children.Select(c => new Dictionary<string, object?> { ["type"] = c.Type }).ToList();
        // The base point's 2.00049 rounds to 2.
        var r = BlockDefinitionView.Build("KAPI", "drawing", BlockDefinitionView.FrameDefinition, [1, 2.00049], children, details);
        Assert.Equal(5, r["entity_count"]);
        Assert.Equal(new[] { 1.0, 2.0 }, r["base_point"]);
        Assert.Equal(new Dictionary<string, int> { ["INSERT"] = 2, ["LINE"] = 2, ["ATTDEF"] = 1 }, r["type_counts"]);
        // The box spans x -2..10 and y 0..6, giving a size of 12 × 6; the empty envelope of the
        // second insert adds nothing.
        var bbox = (Dictionary<string, object?>)r["bbox"]!;
        Assert.Equal(new[] { -2.0, 0 }, bbox["min"]);
        Assert.Equal(new[] { 12.0, 6 }, bbox["size"]);
        Assert.Equal(4, ((List<Dictionary<string, object?>>)r["entities"]!)[4]["index"]);
        // Nested names are folded regardless of case under the first spelling seen.
        Assert.Equal(new Dictionary<string, int> { ["vida"] = 2 }, r["nested_blocks"]);
        var att = Assert.Single((List<Dictionary<string, object?>>)r["attribute_definitions"]!);
        Assert.Equal(("NO", "Numara", true), (att["tag"], att["prompt"], att["invisible"]));
        Assert.Contains("tanım uzayındadır", (string)r["note"]!);
        // A listing under the cap carries no omitted key.
        Assert.False(r.ContainsKey("omitted"));

        // Traced values: 320 with true lists the first 200, omits 120 and adds a note. 320 with
        // false lists none and omits all 320, and 50 with false lists all 50 with no note.
        Assert.Equal(new BlockDefinitionView.Plan(200, 120, "İlk 200 entity listelendi, 120 tanesi kırpıldı (cap 200)."), BlockDefinitionView.PlanFor(320, true));
        Assert.Equal((0, 320), (BlockDefinitionView.PlanFor(320, false).Take, BlockDefinitionView.PlanFor(320, false).Omitted));
        Assert.Equal(new BlockDefinitionView.Plan(50, 0, null), BlockDefinitionView.PlanFor(50, false));
    }

    [Fact]
    public void OverviewBuilder_SummarisesTheIndex()
    {
        var entities = new List<CadEntity>
        {
            K.Line("1", 0, 0, 10, 5, "DUVAR"), K.Block("2", "Kapi", 3, 3), K.Block("3", "KAPI", 4, 4), K.Text("4", "  SALON ", 1, 1),
            K.Text("5", " ", 1, 1), new CadEntity("6", CadEntityType.Unsupported, "0", new Envelope(0, 1, 0, 1), BlockName: "PROXY"),
        };
        for (int i = 0; i < 25; i++) entities.Add(K.Text($"t{i}", $"n{i}", 0, 0));
        // 31 entities: the six named ones plus 25 texts.
        var o = OverviewBuilder.Build(new CadIndex(entities), "Millimeters", true);
        Assert.Equal(("ok", 31, true), (o.Status, o.EntityCount, o.UnitsAssumed));
        Assert.Equal(new[] { 0.0, 0, 13, 5 }, o.Extents);
        // The two blocks and the proxy fall on layer '0', and all 27 texts land on TEXT.
        Assert.Equal(new Dictionary<string, int> { ["DUVAR"] = 1, ["0"] = 3, ["TEXT"] = 27 }, o.LayerCounts);
        // Samples are capped at 20, trimmed, and skip the blank text, so 'SALON' comes first.
        Assert.Equal(20, o.TextSamples.Length);
        Assert.Equal("SALON", o.TextSamples[0]);
        // Block names are folded regardless of case: one name is kept in its first spelling, while
        // counts are keyed in upper case.
        Assert.Equal(("Kapi", 2), (Assert.Single(o.BlockNames), o.BlockCounts["KAPI"]));
        // Unsupported entities are counted by their block name.
        Assert.Equal(1, o.UnsupportedTypes["PROXY"]);
        Assert.Equal(("model", 0), (o.Scope.Space, o.PatternGroups.Total));
        // An empty index has no extents.
        Assert.Null(OverviewBuilder.Build(new CadIndex(Array.Empty<CadEntity>()), "mm", false).Extents);
    }
}
