using System.Windows.Controls;
using ElreRo.Desktop.IntelSearch;

namespace ElreRo.Desktop.Views;

/// <summary>
/// Maps a sidebar key to the view it shows. Keys match the Shell navigation <c>Button.Tag</c> values.
/// </summary>
public static class PageRegistry
{
    /// <summary>
    /// Ordinal comparison: keys must match the sidebar tags exactly, including case. Each entry is
    /// a factory, so every navigation gets a new view.
    /// </summary>
    private static readonly Dictionary<string, Func<UserControl>> Factories = new(StringComparer.Ordinal)
    {
        ["dashboard"] = () => new DashboardView(),
        ["intelsearch"] = CreateIntelSearch,
        ["services"] = () => new ServicesHubView(),
        ["cloning"] = () => new ServicePageView(ServicePageCatalog.Cloning),
        ["tuning"] = () => new ServicePageView(ServicePageCatalog.Tuning),
        ["pinimmo"] = () => new PinImmoView(),
        ["airbag"] = () => new ServicePageView(ServicePageCatalog.Airbag),
        ["tcu"] = () => new TcuImmoView(),
        ["freecheck"] = () => new ServicePageView(ServicePageCatalog.FreeCheck),
        ["universal"] = () => new UniversalDecoderView(),
        ["vagcoding"] = () => new VagCodingView(),
        ["database"] = () => new DatabaseView(),
        ["files"] = () => new MyFilesView(),
        ["support"] = () => new SupportView(),
        ["settings"] = () => new SettingsView(),
    };

    /// <summary>Every key with a real view.</summary>
    public static IEnumerable<string> Keys => Factories.Keys;

    /// <returns><see langword="true"/> when <paramref name="key"/> has a real view.</returns>
    public static bool IsKnown(string? key) => key is not null && Factories.ContainsKey(key);

    /// <summary>Creates the view for a known <paramref name="key"/>.</summary>
    /// <exception cref="ArgumentException">When the key is unknown — callers must check <see cref="IsKnown"/> first.</exception>
    public static UserControl Create(string key)
    {
        // The null check keeps a null key from throwing inside TryGetValue, giving the same
        // ArgumentException as an unknown key.
        if (key is null || !Factories.TryGetValue(key, out var factory))
        {
            throw new ArgumentException($"Unknown page: {key}", nameof(key));
        }

        return factory();
    }

    /// <summary>Builds the console, consuming any query the dashboard's search box handed over.</summary>
    private static UserControl CreateIntelSearch()
    {
        var view = new IntelSearchView();
        // Take consumes the handed-over query, so it pre-fills one console only; FindName reaches
        // the XAML-named box.
        if (SearchHandoff.Take() is { } query
            && view.FindName("QueryBox") is TextBox queryBox)
        {
            queryBox.Text = query;
        }

        return view;
    }
}
