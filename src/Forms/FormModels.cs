using System.Collections.Generic;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// One line of the brand → family → type catalogue.
/// </summary>
/// <param name="Name">Family display name, for example <c>Bosch EDC17</c>.</param>
/// <param name="Types">Selectable variants inside the family. May be empty.</param>
public sealed record CatalogFamily(string Name, IReadOnlyList<string> Types);

/// <summary>
/// One line of the brand → family → type catalogue.
/// </summary>
/// <param name="Name">Brand display name, for example <c>VAG</c>.</param>
/// <param name="Families">Families offered under this brand. May be empty.</param>
public sealed record CatalogBrand(string Name, IReadOnlyList<CatalogFamily> Families);
