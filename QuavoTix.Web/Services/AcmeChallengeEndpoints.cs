using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>The ACME client's HTTP-01 answers: the CA fetches the key authorization of a pending token.</summary>
public static class AcmeChallengeEndpoints
{
    public static void MapAcmeChallengeEndpoints(this WebApplication app) =>
        app.MapGet("/.well-known/acme-challenge/{token}", (string token, AcmeChallengeStore store) =>
                store.Http.TryGetValue(token, out var keyAuth) ? Results.Text(keyAuth) : Results.NotFound())
            .AllowAnonymous();
}
