/*
 * Immutable record pairing text with a highlight flag, with value equality over both.
 */
using System.Collections.Generic;

namespace ElreRo.Desktop.VagCoding
{
    public sealed record VagTag(string Text, bool Highlight);
}
