/*
 * The lobby data format of a plugin list. Each entry is a line of Id, Name and Version separated by
 * tabs, with backslash, tab and line feed escaped. The text is cut into parts small enough for a
 * Steam lobby member data value, and the head value "{part count}.{checksum}" lets a reader tell a
 * torn read, a head over another list's parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TeamModVersions {
    internal static class InventoryWire {
        private const int PartLength = 2000, MaxParts = 8;

        internal static string PartKey(int i) => $"hc.tmv.v1.{i}";

        internal static (string Encoded, string[] Parts) Encode(ModEntry[] mods) {
            var text = string.Join("\n", mods.Select(m => $"{Escape(m.Id)}\t{Escape(m.Name)}\t{Escape(m.Version)}"));
            var parts = new List<string>();
            for (var at = 0; at < text.Length;) {
                var length = Math.Min(PartLength, text.Length - at);
                // A surrogate pair stays in one part.
                if (at + length < text.Length && char.IsHighSurrogate(text[at + length - 1])) length--;
                parts.Add(text.Substring(at, length)); at += length;
            }
            if (parts.Count > MaxParts) throw new InvalidDataException($"本机模组清单过长（需 {parts.Count} 段，上限 {MaxParts} 段），无法发送。");
            return ($"{parts.Count}.{Checksum(text)}", parts.ToArray());
        }

        internal static bool TryDecode(string encoded, Func<int, string> part, out ModEntry[] mods) {
            mods = null;
            var dot = encoded?.IndexOf('.') ?? -1;
            if (dot < 1 || !int.TryParse(encoded.AsSpan(0, dot), NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count > MaxParts) return false;
            var text = string.Concat(Enumerable.Range(0, count).Select(part));
            if (Checksum(text) != encoded.Substring(dot + 1)) return false;
            var list = new List<ModEntry>();
            foreach (var line in text.Length == 0 ? Array.Empty<string>() : text.Split('\n')) {
                var fields = line.Split('\t').Select(Unescape).ToArray();
                if (fields.Length != 3 || fields.Contains(null)) return false;
                list.Add(new ModEntry(fields[0], fields[1], fields[2]));
            }
            mods = list.ToArray();
            return true;
        }

        private static string Checksum(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        /// <summary>Null for a dangling or unknown escape.</summary>
        private static string Unescape(string s) {
            var text = new StringBuilder();
            for (var i = 0; i < s.Length; i++) {
                if (s[i] != '\\') { text.Append(s[i]); continue; }
                var c = ++i < s.Length ? s[i] switch { '\\' => '\\', 't' => '\t', 'n' => '\n', _ => (char?)null } : null;
                if (c == null) return null;
                text.Append(c.Value);
            }
            return text.ToString();
        }
    }
}
