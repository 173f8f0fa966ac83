using ElreRo.Desktop.Services.Update;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// What the member may see of a reply, as the site's access block says: the tier, the software
/// shown against the total, the token balance, and a free member's quota.
/// </summary>
public sealed class IntelSearchAccess
{
    /// <summary>The token packs on the company site.</summary>
    public const string ShopUrl = "https://" + AppLinks.SiteHost + "/ecu-services";

    public IntelSearchAccess(AccessTier tier, int totalSoftware, int shownSoftware, int? tokens, string? offerCode,
        int? freeLimit, int? freeLeft, int? freeResetsIn)
    {
        Tier = tier;
        TotalSoftware = totalSoftware;
        ShownSoftware = shownSoftware;
        Tokens = tokens;
        OfferCode = offerCode;
        FreeLimit = freeLimit;
        FreeLeft = freeLeft;
        FreeResetsIn = freeResetsIn;
    }

    /// <summary>No access block at all.</summary>
    public static IntelSearchAccess None { get; } = new(AccessTier.None, 0, 0, null, null, null, null, null);

    public AccessTier Tier { get; }

    public int TotalSoftware { get; }

    public int ShownSoftware { get; }

    /// <summary>The token balance, or null when it could not be read.</summary>
    public int? Tokens { get; }

    /// <summary>The offer the site suggests, or null.</summary>
    public string? OfferCode { get; }

    public int? FreeLimit { get; }

    public int? FreeLeft { get; }

    /// <summary>Seconds until the next free search comes back.</summary>
    public int? FreeResetsIn { get; }

    /// <summary>Software versions kept behind the token wall.</summary>
    public int LockedCount => TotalSoftware - ShownSoftware;

    /// <summary>True when the free quota's three numbers were all given.</summary>
    public bool HasFreeQuota => FreeLimit.HasValue && FreeLeft.HasValue && FreeResetsIn.HasValue;

    /// <summary>The token packs, with the suggested offer when there is one.</summary>
    public string BuyUrl => string.IsNullOrEmpty(OfferCode) ? ShopUrl : ShopUrl + "?offer=" + Uri.EscapeDataString(OfferCode);
}
