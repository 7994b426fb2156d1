using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Services;

/// <summary>
/// A certificate's TLS posture: validity dates, weak signature/key, hostname match
/// and chain trust (flags closer to a real client's verdict than X509Chain.Build).
/// Works on a certificate already in hand; no connection of its own is opened.
/// </summary>
public static class TlsPosture
{
    public static EndpointProbeResult Evaluate(X509Certificate2 cert, string host,
        IReadOnlyList<X509Certificate2>? intermediates = null)
    {
        var r = new EndpointProbeResult();
        var now = DateTime.UtcNow;

        // --- validity dates -------------------------------------------------
        if (cert.NotAfter.ToUniversalTime() < now) r.Issues.Add("posture.expired");
        else if ((cert.NotAfter.ToUniversalTime() - now).TotalDays <= 30) r.Issues.Add("posture.expiring");
        // Checked independently of expiry, so an inverted date range can raise two date issues.
        if (cert.NotBefore.ToUniversalTime() > now) r.Issues.Add("posture.notYetValid");

        // --- weak signature algorithm ----------------------------------------
        if (cert.SignatureAlgorithm.Value is "1.3.14.3.2.29"
            || (cert.SignatureAlgorithm.FriendlyName?.Contains("sha1", StringComparison.OrdinalIgnoreCase) ?? false))
            r.Issues.Add("posture.sha1");
        // Only RSA keys are size-checked; ECDSA and other key types never raise weakKey.
        using (var rsa = cert.GetRSAPublicKey())
            if (rsa is not null && rsa.KeySize < 2048) r.Issues.Add("posture.weakKey");

        // --- hostname match ---------------------------------------------------
        if (!HostMatches(cert, host)) r.Issues.Add("posture.hostname");

        // --- chain trust + revocation (OCSP/CRL with a 10 s budget) ------------
        using var chain = new X509Chain();
        // Online revocation across the whole chain may hit the network for up to about 10 s per
        // fetch.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
        if (intermediates is not null)
            foreach (var im in intermediates) chain.ChainPolicy.ExtraStore.Add(im);
        r.ChainValid = chain.Build(cert);
        bool revoked = false, unknownRev = false, root = false, partial = false, other = false;
        foreach (var st in chain.ChainStatus)
            switch (st.Status)
            {
                case X509ChainStatusFlags.NoError: break;
                case X509ChainStatusFlags.Revoked: revoked = true; break;
                // An offline or unknown revocation result is kept apart from chain errors, costing
                // only 5 points.
                case X509ChainStatusFlags.RevocationStatusUnknown or X509ChainStatusFlags.OfflineRevocation: unknownRev = true; break;
                case X509ChainStatusFlags.UntrustedRoot: root = true; break;
                case X509ChainStatusFlags.PartialChain: partial = true; break;
                // Any unlisted status, for example NotTimeValid, sets this flag.
                default: other = true; break;
            }
        // A self-signed certificate is its own root — classify it as an untrusted root.
        if (string.Equals(cert.SubjectName.Name, cert.IssuerName.Name, StringComparison.OrdinalIgnoreCase))
            root = true;
        r.Revocation = revoked ? "revoked" : unknownRev ? "unknown" : "good";
        if (revoked) r.Issues.Add("posture.revoked");
        if (unknownRev) r.Issues.Add("posture.revocationUnknown");
        if (root) r.Issues.Add("posture.untrusted");
        if (partial) r.Issues.Add("posture.partialChain");
        // The generic chain issue is suppressed when a more specific root or partial issue already
        // explains the failure.
        if (other && !root && !partial) r.Issues.Add("posture.chainInvalid");

        // --- grade -------------------------------------------------------------
        int score = 100;
        // Example: expired plus hostname gives 100 - 30 - 15 = 55, which is grade D.
        foreach (var i in r.Issues) score += i switch
        {
            "posture.revoked" => -50,                                   // a revoked cert is compromised — worst issue
            "posture.expired" => -30,
            "posture.notYetValid" => -25,
            "posture.sha1" or "posture.weakKey" => -20,
            "posture.untrusted" or "posture.partialChain" or "posture.chainInvalid" or "posture.hostname" => -15,
            "posture.expiring" => -10,
            "posture.revocationUnknown" => -5,
            _ => -5,
        };
        // Floors the score so that several issues cannot go negative.
        if (score < 0) score = 0;
        r.Grade = score >= 90 ? "A" : score >= 80 ? "B" : score >= 70 ? "C" : score >= 55 ? "D" : "F";
        return r;
    }

    /// <summary>Hostname vs the SAN dNSName entries (exact, or single-label wildcard).</summary>
    private static bool HostMatches(X509Certificate2 cert, string host)
    {
        // With no host there is nothing to check against, so it counts as a match.
        if (string.IsNullOrWhiteSpace(host)) return true;   // nothing to verify against
        host = host.Trim().ToLowerInvariant();
        // The simple DNS name is tried first; the raw SAN text is parsed only if it fails.
        var san = cert.GetNameInfo(X509NameType.DnsName, false);
        if (MatchOne(san, host)) return true;
        var ext = cert.Extensions["2.5.29.17"];   // subjectAltName
        if (ext is null) return false;
        // Parses the platform's formatted text, so the "dns:" prefix and separators depend on
        // that output: one line per entry, or all entries on one line separated by commas.
        foreach (var raw in ext.Format(false).Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = raw.Trim().Trim(',').ToLowerInvariant();
            if (entry.StartsWith("dns:", StringComparison.Ordinal)) entry = entry[4..];
            if (MatchOne(entry, host)) return true;
        }
        return false;
    }

    private static bool MatchOne(string? pattern, string host)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        pattern = pattern.Trim().ToLowerInvariant();
        if (pattern == host) return true;
        // "*.example.com" matches "a.example.com" (one label) — RFC 6125
        if (pattern.StartsWith("*."))
        {
            var anchor = pattern[2..];
            var dot = host.IndexOf('.');
            // Covers exactly one label: "a.b.example.com" fails and so does the bare
            // "example.com". A host with no dot never matches.
            return dot >= 0 && host[(dot + 1)..] == anchor;
        }
        return false;
    }
}
