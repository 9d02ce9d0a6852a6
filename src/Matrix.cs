/*
 * Builds the table's rows: one per plugin Id found in any column, ordered by name then Id. Each cell
 * holds a column's version, marked against the highest version any column has, or tells that the
 * plugin is not loaded there or that the column has no data. A row all columns share in one version
 * is a match, and only once the roster is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamModVersions {
    internal static class Matrix {
        internal static ModSections Build(PlayerColumn[] columns, bool showMatches, bool confirmed) {
            var differences = new List<ModRow>(); var matches = new List<ModRow>();
            var mods = columns.Where(c => c.Mods != null).SelectMany(c => c.Mods).GroupBy(m => m.Id).Select(g => g.First())
                .OrderBy(m => m.Name, StringComparer.Ordinal).ThenBy(m => m.Id, StringComparer.Ordinal);
            foreach (var mod in mods) {
                var versions = columns.Select(c => c.Mods?.FirstOrDefault(m => m.Id == mod.Id)?.Version).ToArray();
                var highest = versions.Where(v => v != null).Aggregate((a, b) => Compare(a, b) >= 0 ? a : b);
                var cells = columns.Select((c, i) => c.Mods == null ? new ModCell("缺数据", CellKind.NoData)
                    : versions[i] == null ? new ModCell("未加载", CellKind.Missing)
                    : new ModCell(versions[i], Compare(versions[i], highest) < 0 ? CellKind.Lower : CellKind.Same)).ToArray();
                var row = new ModRow(mod.Name, cells);
                if (!confirmed || versions.Any(v => v != versions[0])) differences.Add(row);
                else if (showMatches) matches.Add(row);
            }
            return new ModSections(differences.ToArray(), matches.ToArray());
        }

        /// <summary>Compares as System.Version where both parse, else as ordinal text.</summary>
        private static int Compare(string a, string b) =>
            Version.TryParse(a, out var x) && Version.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);
    }
}
