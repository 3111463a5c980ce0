using System.Diagnostics;
using System.Linq;

namespace DevTool.Services;

/// <summary>Opens external links: the documentation site and the submission email.</summary>
public class ExternalLinks : IExternalLinks
{
    public const string SpecUrl = "https://developer.obdaro.com/generic-invoice/home";

    /// <summary>A URL may be opened externally only over HTTPS, or as a mailto: link that can
    /// only hand the message, receivers and prefilled subject/body to the user's own mail
    /// client. Nothing is sent programmatically; the submission email is a separate
    /// deliverable the user reviews and clicks Send on.</summary>
    public static bool IsAllowed(string? url)
    {
        if (url is null)
            return false;

        // Scheme match ignores case so "MAILTO:" links still get the recipient check instead of
        // failing the HTTPS test below.
        if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return IsSubmissionMailto(url);

        // Uri.Scheme comes back lower-case, so an ordinal compare suffices; plain http and
        // relative URLs are refused.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>Our submission email may be opened in the mail client: it must go to the
    /// submission inbox and may only carry the prefilled subject and body.</summary>
    private static bool IsSubmissionMailto(string url)
    {
        var remainder = url["mailto:".Length..];
        var q = remainder.IndexOf('?');
        // Everything before the first '?' is the recipient, so a comma-separated list never equals
        // the single allowed address.
        var recipient = q < 0 ? remainder : remainder[..q];
        try
        {
            if (!string.Equals(Uri.UnescapeDataString(recipient), Submission.ToAddress,
                    StringComparison.OrdinalIgnoreCase))
                return false;
        }
        catch (UriFormatException)
        {
            // A recipient that fails to unescape is refused.
            return false;
        }

        if (q < 0)
            return true;

        // Empty pairs ("?&subject=x") are skipped. Parameter names are matched case-insensitively
        // but not unescaped, so to, cc, bcc or "%73ubject" reject the link.
        return remainder[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
            .All(p =>
            {
                var name = p.Split('=')[0].ToLowerInvariant();
                return name is "subject" or "body";
            });
    }

    /// <summary>Opens an http(s) or mailto: URL with the user's own program; anything else is
    /// ignored.</summary>
    public void Open(string? url)
    {
        if (!IsAllowed(url))
            return;

        // Non-null here because IsAllowed returns false for null; the shell passes the URL to the
        // default browser or mail client.
        Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
    }
}
