/*
 * Tests RoomFinder, which builds faces from boundary-layer linework and drops those too small or
 * too thin. It names each face by the tallest text inside it and bridges wall gaps up to
 * MaxBridgeGap. FindEx returns the spaces together with counters on labels and faces, which ToDto
 * turns into camelCase JSON with hints; Find is a shorter form that returns only the spaces.
 */
using System.Text.Json;

namespace CadCore.Tests;

public class RoomFinderTests
{
    private static readonly CadEntity Outline = K.Poly("O", true, "DUVAR", 0, 0, 10000, 0, 10000, 5000, 0, 5000);
    /// <summary>
    /// Relaxed escaping keeps Turkish letters and the dash unescaped, so Contains can match the
    /// hint text.
    /// </summary>
    private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// A wall at x = 5000 with a 900-unit door gap between y 2000 and 2900.
    /// </summary>
    private static readonly CadEntity[] SplitWall = { K.Line("W1", 5000, 0, 5000, 2000, "DUVAR"), K.Line("W2", 5000, 2900, 5000, 5000, "DUVAR") };

    [Fact]
    public void FindEx_ClosedPolylineRoomIsNamedByItsLabel()
    {
        var r = RoomFinder.FindEx(new[] { Outline, K.Text("T", "SALON", 4000, 2500, 250), K.Circle("C", 100, 100, 10) }, new SpaceOptions());
        var s = Assert.Single(r.Spaces);
        // The area is 10000 × 5000 = 50,000,000, and contained handles come in input order.
        Assert.Equal(("space-1", "SALON", 50_000_000.0), (s.Id, s.Name, s.Area));
        Assert.Equal(new[] { "O", "T", "C" }, s.ContainedHandles);
        var json = JsonSerializer.Serialize(RoomFinder.ToDto(r));
        Assert.Contains("\"spaceCount\":1", json);
        Assert.Contains("\"attentionHint\":null", json);
        Assert.Contains("\"bbox\":[0,0,10000,5000]", json);
        // A layer name given in lower case still matches DUVAR.
        Assert.Equal("SALON", Assert.Single(RoomFinder.Find(new[] { Outline, K.Text("T", "SALON", 4000, 2500) }, "duvar")).Name);
    }

    [Fact]
    public void DoorGapIsClosedByMaxBridgeGap()
    {
        var drawing = new[] { Outline, SplitWall[0], SplitWall[1], K.Text("A", "SALON", 2000, 2500), K.Text("B", "MUTFAK", 7000, 2500) };
        var open = RoomFinder.FindEx(drawing, new SpaceOptions());
        // Without bridging, the gap leaves one face holding both labels, which is reported as a
        // merged label.
        Assert.Equal((1, 1, 0), (open.Spaces.Count, open.MultiLabelFaces, open.BridgesAdded));
        Assert.Equal(new[] { "SALON + MUTFAK" }, open.MergedLabels);
        Assert.Contains("1 yüz birden çok mahal adı taşıyor (SALON + MUTFAK)", JsonSerializer.Serialize(RoomFinder.ToDto(open), Plain));
        // 800 is below the 900-unit gap, so nothing changes, while 1000 bridges it and splits the
        // outline into two 5000 × 5000 rooms.
        Assert.Single(RoomFinder.FindEx(drawing, new SpaceOptions(MaxBridgeGap: 800)).Spaces);

        var closed = RoomFinder.FindEx(drawing, new SpaceOptions(MaxBridgeGap: 1000));
        Assert.Equal(1, closed.BridgesAdded);
        Assert.Equal(new[] { "MUTFAK", "SALON" }, closed.Spaces.Select(s => s.Name).OrderBy(n => n));
        Assert.All(closed.Spaces, s => Assert.Equal(25_000_000, s.Area, 6));

        // Gaps at a cross of walls: the two bridges cross, and the union nodes them into four rooms.
        var cross = new[] { Outline, K.Line("H1", 0, 2500, 4500, 2500, "DUVAR"), K.Line("H2", 5500, 2500, 10000, 2500, "DUVAR"), SplitWall[0], K.Line("V2", 5000, 3000, 5000, 5000, "DUVAR") };
        // Both gaps are exactly 1000, so a gap equal to MaxBridgeGap is bridged, giving four rooms
        // of 5000 × 2500.
        var four = RoomFinder.FindEx(cross, new SpaceOptions(MaxBridgeGap: 1000));
        Assert.Equal((2, 4), (four.BridgesAdded, four.Spaces.Count));
        Assert.All(four.Spaces, s => Assert.Equal(12_500_000, s.Area, 6));
    }

    [Fact]
    public void TallestLabelNamesTheRoomAndSmallFacesAreDropped()
    {
        var drawing = new[] { Outline, K.Text("A", "depo", 1000, 1000, 100), K.Text("B", "ARŞİV", 8000, 4000, 300), K.Text("C", "raf", 5000, 2500, 100) };
        // With heights 100, 300 and 100, the tallest text names the room.
        Assert.Equal("ARŞİV", Assert.Single(RoomFinder.FindEx(drawing, new SpaceOptions()).Spaces).Name);
        var dropped = RoomFinder.FindEx(drawing, new SpaceOptions(MinFaceArea: 60_000_000));
        // The 50,000,000 face is below the 60,000,000 minimum and is dropped. It held labels, so
        // all three are then counted as outside.
        Assert.Equal((0, 1, 1, 1, 3), (dropped.Spaces.Count, dropped.FacesTotal, dropped.FacesDropped, dropped.DroppedLabeled, dropped.LabelsOutside));
        // A strip 50 units wide is dropped by a MinFaceWidth of 100.
        var thin = RoomFinder.FindEx(new[] { K.Poly("S", true, "DUVAR", 0, 0, 10000, 0, 10000, 50, 0, 50) }, new SpaceOptions(MinFaceWidth: 100));
        Assert.Equal((0, 1), (thin.Spaces.Count, thin.FacesDropped));
    }

    [Fact]
    public void LabelOutsideEveryFaceNamesTheNearbyForeignLayer()
    {
        var drawing = new[]
        {
            Outline, K.Poly("X", true, "BOLME", 12000, 0, 15000, 0, 15000, 3000, 12000, 3000),
            K.Text("A", "SALON", 2000, 2500), K.Text("B", "WC", 13000, 1000),
        };
        // Only DUVAR bounds faces, so WC inside BOLME's rectangle falls outside every face, and
        // BOLME is reported as a missing boundary layer.
        var r = RoomFinder.FindEx(drawing, new SpaceOptions(BoundaryLayers: ["DUVAR"]));
        Assert.Equal((1, 1), (r.Spaces.Count, r.LabelsOutside));
        Assert.Equal(new[] { "BOLME" }, r.MissingBoundaryLayers);
        Assert.Contains("1 ad hiçbir yüzün içinde değil — bu adların yanındaki sınır-dışı katmanlar: BOLME",
            JsonSerializer.Serialize(RoomFinder.ToDto(r), Plain));
        // Names come only from text on layer YOK, and there is none.
        var named = RoomFinder.FindEx(drawing, new SpaceOptions(NameLayers: ["YOK"]));
        Assert.All(named.Spaces, s => Assert.Null(s.Name));
        // Text alone forms no face, so there are no spaces.
        Assert.Empty(RoomFinder.Find(new[] { K.Text("A", "SALON", 0, 0) }));
    }
}
