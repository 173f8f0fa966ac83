/*
 * Keeps decoder units and brands in an in-memory catalog: units are indexed by key, and each brand
 * holds an ordered list of choices that point at unit keys. DecoderCatalog joins the two, so a
 * brand's choices can be filtered down to the units the catalog actually holds. All key lookups
 * are ordinal, so keys are case-sensitive.
 */
namespace ElreRo.Desktop.UniversalDecoder;

public sealed class DecoderUnit
{
    public DecoderUnit(string key, string title, string memory, string target, string service, string comments)
    {
        Key = key;
        Title = title;
        Memory = memory;
        Target = target;
        Service = service;
        Comments = comments;
    }

    public string Key { get; }

    public string Title { get; }

    public string Memory { get; }

    public string Target { get; }

    public string Service { get; }

    public string Comments { get; }
}

/// <summary>
/// The catalog matches Key against DecoderUnit.Key, and Label passes through unchanged.
/// </summary>
public sealed record DecoderChoice(string Key, string Label);

public sealed class DecoderBrand
{
    public DecoderBrand(string key, string name, IReadOnlyList<DecoderChoice> units)
    {
        Key = key;
        Name = name;
        Units = units;
    }

    public string Key { get; }

    public string Name { get; }

    public IReadOnlyList<DecoderChoice> Units { get; }
}

public sealed class DecoderCatalog
{
    private readonly Dictionary<string, DecoderUnit> _units;

    public DecoderCatalog(IReadOnlyList<DecoderBrand> brands, IEnumerable<DecoderUnit> units)
    {
        Brands = brands ?? throw new ArgumentNullException(nameof(brands));
        _units = new Dictionary<string, DecoderUnit>(StringComparer.Ordinal);
        foreach (var unit in units ?? throw new ArgumentNullException(nameof(units)))
        {
            // The indexer overwrites, so with duplicate keys the last unit wins and UnitCount
            // counts that key once.
            _units[unit.Key] = unit;
        }
    }

    public IReadOnlyList<DecoderBrand> Brands { get; }

    public int UnitCount => _units.Count;

    public DecoderBrand? Brand(string? key) =>
        key is null ? null : Brands.FirstOrDefault(b => string.Equals(b.Key, key, StringComparison.Ordinal));

    public DecoderUnit? Unit(string? key) => key is not null && _units.TryGetValue(key, out var u) ? u : null;

    public IReadOnlyList<DecoderChoice> UnitsFor(string? brandKey) =>
        Brand(brandKey) is { } b ? b.Units.Where(u => _units.ContainsKey(u.Key)).ToList() : Array.Empty<DecoderChoice>();
}
