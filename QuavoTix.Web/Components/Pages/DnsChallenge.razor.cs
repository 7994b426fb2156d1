using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// The two-step DNS-01 issuance: prepare shows the TXT record to publish (or the DNS provider
/// publishes it), complete lets the CA check it and issues. The flow itself is
/// <see cref="IAcmeService"/>'s; this page only holds the handle between the two steps.
/// </summary>
[Authorize(Roles = "Admin,Operator")]
[Route("/dns-challenge")]
public partial class DnsChallenge : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private IAcmeService AcmeSvc { get; set; } = default!;

    private List<AcmeAccount>? accounts;
    private Guid? accountId;
    private string domain = "";
    private DnsChallengeInfo? info;
    private bool busy;
    private string? msg;

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        accounts = await AcmeSvc.ListAccountsAsync();
        accountId = accounts.FirstOrDefault()?.Id;
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task Prepare()
    {
        busy = true; msg = null; info = null;
        try { info = await AcmeSvc.PrepareDnsChallengeAsync(accounts!.First(a => a.Id == accountId), domain); }
        catch (Exception ex) { msg = $"{Strings.T("common.error")}: {ex.Message}"; }
        finally { busy = false; }
    }

    private async Task Complete()
    {
        busy = true; msg = null;
        try
        {
            var cert = await AcmeSvc.CompleteDnsChallengeAsync(info!.Handle, "certs", SecretGenerator.NewPassword(24));
            msg = $"{Strings.T("certs.issued")}: {cert.Name}";
            info = null;
        }
        // The handle stays after a failure, so a step that failed before the CA's verdict can be
        // run again; after a failed validation the CA wants a new prepare.
        catch (Exception ex) { msg = $"{Strings.T("common.error")}: {ex.Message}"; }
        finally { busy = false; }
    }

    public void Dispose() => Lang.Changed -= OnChanged;
}
