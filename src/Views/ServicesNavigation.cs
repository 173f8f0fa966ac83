using System.Windows.Threading;
using ElreRo.Desktop.Services;

namespace ElreRo.Desktop.Views;

/// <summary>The query typed before switching to Search, waiting for that page's text box.</summary>
public static class SearchHandoff
{
    private static string _pending;

    /// <summary>Blank queries are ignored.</summary>
    public static void Set(string query) =>
        _pending = string.IsNullOrWhiteSpace(query) ? null : query.Trim();

    /// <summary>Returns the pending query once, or <c>null</c>.</summary>
    public static string Take()
    {
        // Reading and clearing the value together means a query is applied once. A second Take
        // returns null until Set is called again.
        var query = _pending;
        _pending = null;
        return query;
    }
}

/// <summary>How many service cards are shown side by side at a given width.</summary>
public static class ServiceCardLayout
{
    public const double ThreeColumnsFrom = 900;

    public const double TwoColumnsFrom = 600;

    public static int ColumnsFor(double width)
    {
        // Both bounds are inclusive. A width of 900 gives 3, 899.9 gives 2, 600 gives 2, and
        // anything below 600, including 0 or a negative width, gives 1.
        if (width >= ThreeColumnsFrom)
        {
            return 3;
        }

        if (width >= TwoColumnsFrom)
        {
            return 2;
        }

        return 1;
    }
}
