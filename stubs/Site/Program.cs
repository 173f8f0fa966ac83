// The company site's stand-in: `dotnet run --project stubs/Site` serves it on http://127.0.0.1:5080.
namespace ElreRo.Site;

public static class Program
{
    public static void Main(string[] args) => SiteApp.Create(args).Run();
}
