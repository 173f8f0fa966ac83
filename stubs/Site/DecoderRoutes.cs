// The company site's stand-in: the Universal IMMO decoder catalogue, answered from data/decoder.json for a
// signed-in user.
using System.Text.Json;

namespace ElreRo.Site;

public static class DecoderRoutes
{
    public static Task<IResult> CatalogAsync(HttpContext context, SiteStore site)
    {
        if (site.Authenticate(context.Request, out _) is null) return Task.FromResult(AuthRoutes.Unauthorized());
        return Task.FromResult(SiteApp.Ok(site.Load<JsonElement>("decoder.json")));
    }
}
