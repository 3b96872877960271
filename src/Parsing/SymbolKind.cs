/*
 * Declares part of an internal class that exposes six shared, read-only instances of itself and
 * keeps one private lookup table from strings to characters.
 */
using System.Collections.Generic;

namespace GrapeCity.Documents.Parsing
{
  internal partial class SymbolKind {
    /// <summary>
    /// Being static, this one table is shared by the whole class, and each string key maps to
    /// exactly one character.
    /// </summary>
    private static readonly Dictionary<string, char> characterNames;
    public static readonly SymbolKind Leading;
    public static readonly SymbolKind Trailing;
    public static readonly SymbolKind Primary;
    public static readonly SymbolKind Secondary;
    public static readonly SymbolKind Tertiary;
    public static readonly SymbolKind Quaternary;
  }
}
