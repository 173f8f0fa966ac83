using System;
using System.Globalization;
using System.IO;
using System.Text;
using ElreRo.Desktop.Services.Persistence;

namespace ElreRo.Desktop.Services.Update;

/// <summary>
/// Whether this person has accepted the application's privacy policy.
///
/// <para>The acceptance is versioned: the version is the policy's <i>Last updated</i> date, so
/// when the policy changes every employee is asked once more. The acceptance and its moment are
/// recorded in a small file of their own, apart from the sign-in session.</para>
/// </summary>
public static class PrivacyConsent
{
    /// <summary>The policy version that was accepted. Equals the policy's "Last updated" date.</summary>
    public const string PolicyVersion = "2026-10-19";

    public const string Title = "Privacy Policy";

    /// <summary>The short notice shown before the full policy.</summary>
    public const string Summary =
        "Before you use MILELIX-DALLEMEX Desktop, please read how we handle your data.\n\n" +
        "• Your account: you sign in with your dallemex.fr account. The app keeps your session on this computer, encrypted for your Windows user, so you do not have to sign in every time.\n" +
        "• This computer: the app creates a random identifier for this computer and sends it with your requests, to protect your account.\n" +
        "• Your searches: each search is sent to our servers and recorded with your account, to answer it, to count your use and to prevent abuse.\n" +
        "• Updates: the app checks our website for new versions and installs them automatically.\n" +
        "• Your rights and how to contact us (admin@dallemex.fr) are explained in the full policy.\n\n" +
        "By clicking \"I agree\" you confirm that you have read and accept the full Privacy Policy.";

    public const string CheckboxText = "I have read and accept the Privacy Policy";
    public const string AgreeText = "I agree";
    public const string DeclineText = "Decline and close";
    public const string FullPolicyText = "Read the full Privacy Policy";

    /// <summary>
    /// Local Application Data \ MILELIX-DALLEMEX; the sign-in session is kept in ELRERO (see LocalSessionFile).
    /// </summary>
    public static string StorePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MILELIX-DALLEMEX",
        "privacy-consent.txt");

    /// <summary>
    /// Whether the current policy version is on file.
    ///
    /// Answers <see langword="false"/> when the file is missing, larger than 256 bytes, or fails
    /// to read, so a damaged or locked file asks the question again rather than hiding it.
    ///
    /// The content is "accepted &lt;version&gt;" plus the moment it was acknowledged; only the
    /// first line is read.
    /// </summary>
    public static bool IsAccepted()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return false;
            }

            // Bounds the read: the most this file ever legitimately holds is the version and
            // the moment on two lines, so anything larger is not ours to trust.
            var presented = new FileInfo(StorePath);
            // 256 bytes is far more than two short lines need.
            if (presented.Length > 256)
            {
                return false;
            }

            var content = File.ReadAllText(StorePath, Encoding.UTF8);
            // Trim below also removes a trailing \r, so a file saved with CRLF line endings still
            // matches.
            var lines = content.Split('\n');
            return lines.Length >= 1
                   && string.Equals(lines[0].Trim(), "accepted " + PolicyVersion, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Records the acceptance, with the moment it happened. Answers <see langword="false"/> when
    /// it could not be written.
    /// </summary>
    public static bool Accept(DateTimeOffset? now = null)
    {
        try
        {
            // Always stored in UTC. 10:00 at +02:00 is written as 08:00:00Z.
            var moment = (now ?? DateTimeOffset.UtcNow).ToUniversalTime()
                .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // The first line must stay exactly "accepted " plus the version, since IsAccepted
            // compares it ordinally.
            AtomicFile.Write(StorePath, Encoding.UTF8.GetBytes("accepted " + PolicyVersion + "\n" + moment + "\n"));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
