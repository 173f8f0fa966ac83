/*
 * Serves fixed, in-memory catalogue lists to the form model: a brand, family and type tree chosen
 * by service key, and an operation list for one key. The lists are built once in static read-only
 * fields through the helpers F and B, so every call returns the same shared instances.
 */
using System;
using System.Collections.Generic;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// Sample content — fixed lists offered while there is no real catalogue.
///
/// <para>
/// These values are not a catalogue and a request built from them means nothing, so
/// <see cref="IsSample"/> is true.
/// </para>
/// </summary>
public sealed class PreviewOptionsSource : IFormOptionsSource
{
    /// <summary>
    /// Returned for every service key except "airbag". "Bosch EDC17" appears under all five brands,
    /// so a type list has to be found by brand and family together.
    /// </summary>
    private static readonly IReadOnlyList<CatalogBrand> EcuBrands = new[]
    {
        B("VAG",
            F("Bosch EDC17", "EDC17C64", "EDC17CP14", "EDC17C46"),
            F("Bosch MED17", "MED17.5.5", "MED17.5.2"),
            F("Continental Simos", "Simos18.1", "Simos PCR2.1")),
        B("Mercedes-Benz",
            F("Bosch EDC17", "EDC17CP46", "EDC17C66")),
        B("BMW",
            F("Bosch EDC17", "EDC17C41", "EDC17CP02"),
            F("Bosch MEVD17", "MEVD17.2.4", "MEVD17.2.6")),
        B("Renault / Dacia",
            F("Bosch EDC16", "EDC16C3", "EDC16C36"),
            F("Bosch EDC17", "EDC17C42", "EDC17C84"),
            F("Continental SID", "SID305", "SID310")),
        B("PSA",
            F("Bosch EDC16", "EDC16C34", "EDC16C3"),
            F("Bosch EDC17", "EDC17C10", "EDC17C60"),
            F("Continental SID", "SID804", "SID807")),
    };

    /// <summary>
    /// Each family here holds exactly one type, so the type picker offers a single choice.
    /// </summary>
    private static readonly IReadOnlyList<CatalogBrand> AirbagBrands = new[]
    {
        B("VAG", F("Bosch", "Airbag control unit"), F("Continental", "Airbag control unit")),
        B("Mercedes-Benz", F("Bosch", "Airbag control unit"), F("Continental", "Airbag control unit")),
        B("BMW", F("Bosch", "Airbag control unit"), F("Continental", "Airbag control unit")),
        B("Renault / Dacia", F("Bosch", "Airbag control unit"), F("TRW", "Airbag control unit")),
        B("PSA", F("Bosch", "Airbag control unit"), F("Continental", "Airbag control unit")),
    };

    private static readonly IReadOnlyList<string> PinImmoOperations = new[]
    {
        "Extract IMMO data",
        "Extract PIN only",
    };

    private static CatalogFamily F(string name, params string[] types)
    {
        // The params array becomes the types list, so calling F with only a name gives an empty
        // list.
        return new CatalogFamily(name, types);
    }

    private static CatalogBrand B(string name, params CatalogFamily[] families)
    {
        return new CatalogBrand(name, families);
    }

    /// <summary>Always true. See the type remarks.</summary>
    public bool IsSample => true;

    /// <inheritdoc/>
    public IReadOnlyList<CatalogBrand> GetBrands(string serviceKey)
    {
        // The match is ordinal and case-sensitive, so "Airbag" or a null key gets the ECU brands.
        return string.Equals(serviceKey, "airbag", StringComparison.Ordinal)
            ? AirbagBrands
            : EcuBrands;
    }

    /// <inheritdoc/>
    public IReadOnlyList<string> GetOperations(string serviceKey)
    {
        // Any other key, null included, gets an empty list, which leaves the model's operation
        // picker disabled.
        return string.Equals(serviceKey, "pinimmo", StringComparison.Ordinal)
            ? PinImmoOperations
            : Array.Empty<string>();
    }
}
