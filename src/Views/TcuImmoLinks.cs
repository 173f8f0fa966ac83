using System;
using System.Diagnostics;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// Opens the TCU / IMMO page's pricing link in the operating system's browser.
    /// </summary>
    public static class TcuImmoLinks
    {
        /// <summary>Launcher seam; the default opens the OS' default browser.</summary>
        public static Action<string> Launcher { get; set; } = url =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        /// <summary>Opens <paramref name="pricingAddress"/> in the OS' default browser when it is an HTTPS address. False (nothing opened) for anything else or when the launch fails.</summary>
        public static bool OpenPricing(Uri? pricingAddress)
        {
            // Only HTTPS opens; http, file and other schemes return false without calling the
            // launcher.
            if (pricingAddress is null || pricingAddress.Scheme != Uri.UriSchemeHttps) return false;
            try
            {
                // AbsoluteUri hands the launcher the escaped, canonical form of the address.
                Launcher(pricingAddress.AbsoluteUri);
                return true;
            }
            catch (Exception)
            {
                // A launch failure is reported as false rather than raised: the page stays usable.
                return false;
            }
        }
    }
}
