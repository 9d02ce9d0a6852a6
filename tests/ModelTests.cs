/*
 * Tests the model: Matrix.Build sorts player columns into difference and match rows, and
 * InventoryWire encodes a mod list into a head string plus length-limited parts, then decodes it
 * back through a part lookup. Test parallelization is switched off for the whole assembly because
 * the plugin tests share and reset static fakes.
 */
using System.IO;
using System.Linq;
using TeamModVersions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MatrixTests {
    private static PlayerColumn Column(ulong key, params ModEntry[] mods) => new(key, $"p{key}", mods);
    /// <summary>
    /// Flattens a row into Text:Kind pairs in column order, so a whole row can be checked as one
    /// string.
    /// </summary>
    private static string Cells(ModRow row) => string.Join(" ", row.Cells.Select(c => $"{c.Text}:{c.Kind}"));

    [Fact]
    public void VersionsCompareAsVersionsElseAsText() {
        // 1.10.0 beats 1.9.0 only when compared as versions, since as text 1.9.0 sorts higher.
        // beta and alpha fall back to text order, so alpha is Lower. The all-equal c row lands in
        // Matches.
        var rows = Matrix.Build(new[] {
            Column(1, new("a", "A", "1.10.0"), new("b", "B", "beta"), new("c", "C", "2.0")),
            Column(2, new("a", "A", "1.9.0"), new("b", "B", "alpha"), new("c", "C", "2.0")) }, true, true);
        Assert.Equal(new[] { "1.10.0:Same 1.9.0:Lower", "beta:Same alpha:Lower" }, rows.Differences.Select(Cells));
        Assert.Equal("2.0:Same 2.0:Same", Cells(rows.Matches.Single()));
    }

    [Fact]
    public void MissingPluginAndMissingDataAreGrayDifferences() {
        // Column 2 has an empty list, which gives a Missing cell. Column 3 has a null list, which
        // gives a NoData cell.
        var rows = Matrix.Build(new[] { Column(1, new ModEntry("a", "A", "1.0")), Column(2), new PlayerColumn(3, "p3", null) }, true, true);
        Assert.Equal("1.0:Same 未加载:Missing 缺数据:NoData", Cells(rows.Differences.Single()));
        Assert.Empty(rows.Matches);
    }

    [Theory]
    [InlineData(false, true, 1, 0)]
    [InlineData(true, false, 0, 0)]
    [InlineData(true, true, 0, 1)]
    public void MatchesNeedConfirmedRosterAndTheSetting(bool confirmed, bool showMatches, int differences, int matches) {
        var mod = new ModEntry("a", "A", "1.0");
        // An identical row stays a difference while the roster is unconfirmed, and it is dropped
        // when matches are hidden.
        var rows = Matrix.Build(new[] { Column(1, mod), Column(2, mod) }, showMatches, confirmed);
        Assert.Equal((differences, matches), (rows.Differences.Length, rows.Matches.Length));
    }

    [Fact]
    public void RowsAreOrderedByNameThenId() {
        // Both x and y are named a, so x sorts first. Column 1 lacks x.
        var rows = Matrix.Build(new[] { Column(1, new("z", "b", "1"), new("y", "a", "1")), Column(2, new ModEntry("x", "a", "1")) }, false, false);
        Assert.Equal(new[] { "a", "a", "b" }, rows.Differences.Select(r => r.Name));
        Assert.Equal("未加载:Missing 1:Same", Cells(rows.Differences[0]));
    }
}

public class InventoryWireTests {
    /// <summary>
    /// Returns an empty string for any part index past the end.
    /// </summary>
    private static bool Decode((string Encoded, string[] Parts) wire, out ModEntry[] mods) =>
        InventoryWire.TryDecode(wire.Encoded, i => i < wire.Parts.Length ? wire.Parts[i] : "", out mods);

    [Fact]
    public void AwkwardFieldsRoundTripOverSeveralParts() {
        // The 1998 x's put the emoji's surrogate pair exactly at the 2000-char boundary.
        var mods = new[] {
            new ModEntry("", new string('x', 1998) + "😀", "1\\t"),
            new ModEntry("a\tb\nc\\", "模组 \\n \r", "2.0-β") };
        var wire = InventoryWire.Encode(mods);
        Assert.True(wire.Parts.Length > 1);
        // No part exceeds 2000 chars or ends on a high surrogate, so a surrogate pair is never
        // split between parts.
        Assert.All(wire.Parts, p => Assert.False(p.Length > 2000 || char.IsHighSurrogate(p[^1])));
        Assert.True(Decode(wire, out var back));
        Assert.Equal(mods, back);
    }

    [Fact]
    public void EmptyListIsAList() {
        Assert.True(Decode(InventoryWire.Encode(new ModEntry[0]), out var back));
        Assert.Empty(back);
    }

    [Fact]
    public void TooBigThrows() =>
        Assert.Throws<InvalidDataException>(() => InventoryWire.Encode(new[] { new ModEntry("a", new string('x', 8 * 2000), "1") }));

    [Fact]
    public void BadHeadsOrPartsAreRejected() {
        var one = InventoryWire.Encode(new[] { new ModEntry("a", "A", "1") });
        var other = InventoryWire.Encode(new[] { new ModEntry("b", "B", "2") });
        // Every malformed head fails, even though a real part is always on offer.
        foreach (var head in new[] { "-", "", "garbage", ".x", "9.0000000000000000", one.Encoded + "0" })
            Assert.False(InventoryWire.TryDecode(head, i => one.Parts[0], out _), head);
        // A valid head paired with another list's parts also fails.
        Assert.False(Decode((one.Encoded, other.Parts), out _));
    }
}
