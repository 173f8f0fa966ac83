using System;
using ElreRo.Desktop.Services.Update;
using Velopack;

namespace ElreRo.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must handle its install and update hooks first, before any window or service
        // exists, because those hooks may end the process.
        VelopackApp.Build().SetArgs(args).Run();

        try
        {
            var updateClient = new VelopackUpdateClient("https://www.dallemex.fr/downloads/desktop/");
            var updater = new AppUpdater(updateClient);
            AppUpdates.Current = updater;

            // The check is a network call and must never lengthen the start: it runs
            // in the background, and only once the user has accepted the consent.
            if (PrivacyConsent.IsAccepted())
                _ = updater.RunOnceAsync();
        }
        catch
        {
            // If the updater cannot be built the app still starts, just without updates; callers
            // check Current for null.
            AppUpdates.Current = null;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
