/*
 * The values the table compares: each player's loaded plugins as a column, and the rows Matrix
 * builds from them, split into differences and matches.
 */
namespace TeamModVersions {
    /// <summary>One loaded plugin: its GUID, name and version text.</summary>
    internal sealed record ModEntry(string Id, string Name, string Version);
    /// <summary>One player; Mods is null when that player sent no data.</summary>
    internal sealed record PlayerColumn(ulong Key, string Name, ModEntry[] Mods);
    internal sealed record ModSections(ModRow[] Differences, ModRow[] Matches);
    /// <summary>One plugin, with a cell per column in column order.</summary>
    internal sealed record ModRow(string Name, ModCell[] Cells);
    internal sealed record ModCell(string Text, CellKind Kind);
    /// <summary>Same is the highest known version, Lower is below it; Missing and NoData are drawn gray.</summary>
    internal enum CellKind { Same, Lower, Missing, NoData }
}
