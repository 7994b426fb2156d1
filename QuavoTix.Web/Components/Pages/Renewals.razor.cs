using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

namespace QuavoTix.Web.Components.Pages;

/// <summary>The renewal jobs with their results, newest first, and Run now for Admins and Operators.</summary>
[Authorize]
[Route("/renewals")]
public partial class Renewals : ComponentBase, IDisposable
{
    [CascadingParameter] private Task<AuthenticationState>? AuthTask { get; set; }
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private QuavoTixDbContext Db { get; set; } = default!;
    [Inject] private IRenewalService RenewalSvc { get; set; } = default!;

    private List<RenewalJob>? jobs;
    private bool running;
    private string? msg;

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        await Load();
    }

    private async Task Load() =>
        jobs = await Db.RenewalJobs.AsNoTracking().Include(j => j.Certificate).OrderByDescending(j => j.CreatedAt).Take(500).ToListAsync();

    private async Task RunNow()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        running = true; msg = null;
        try
        {
            await RenewalSvc.RunOnceAsync();
            msg = Strings.T("common.success");
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { running = false; }
        await Load();
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Lang.Changed -= OnChanged;
}
