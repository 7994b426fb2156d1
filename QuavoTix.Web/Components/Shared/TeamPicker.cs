namespace QuavoTix.Web.Components.Shared;

using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Localization;

/// <summary>Who owns a target or certificate - the access boundary for
/// MSP / team use. <b>Unassigned keeps every pre-1.36 Admin/Operator exactly as
/// it was</b>; assigning narrows the Operator who can see or act on that row
/// (an Admin always sees all). Only an Admin gets the picker; everyone else sees
/// the team name, because reassigning ownership is a security decision.</summary>
public class TeamPicker : ComponentBase
{
    [Inject]
    private TeamService TeamSvc { get; set; } = default!;

    [Inject]
    private IAuditService AuditSvc { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public Guid Id { get; set; }

    [Parameter]
    public Guid? TeamId { get; set; }

    [Parameter]
    public EventCallback<Guid?> TeamIdChanged { get; set; }

    /// <summary>"cert" or "target".</summary>
    [Parameter]
    [EditorRequired]
    public string Kind { get; set; } = "cert";

    private List<Team> teams = [];

    /// <summary>
    /// Teams are loaded once per component instance. Teams created later will not appear until it
    /// is re-created.
    /// </summary>
    protected override async Task OnInitializedAsync() => this.teams = await this.TeamSvc.ListAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When no teams exist and nothing is assigned there is nothing to show or choose, so the
        // picker is hidden entirely. With an assignment it still shows, even if the list is empty.
        if (this.teams.Count == 0 && this.TeamId is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-team-pick");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, Strings.T("teams.team"));
        builder.AddContent(4, ":");
        builder.CloseElement();
        builder.OpenComponent<AuthorizeView>(5);
        builder.AddComponentParameter(6, nameof(AuthorizeView.Roles), "Admin");
        builder.AddComponentParameter(
            7,
            nameof(AuthorizeView.Authorized),
            (RenderFragment<AuthenticationState>)(_ => this.RenderSelect));
        builder.AddComponentParameter(
            8,
            nameof(AuthorizeView.NotAuthorized),
            (RenderFragment<AuthenticationState>)(_ => this.RenderName));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderSelect(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "class", "form-select form-select-sm");
        builder.AddAttribute(12, "value", this.TeamId?.ToString() ?? string.Empty);
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.Change));
        builder.OpenElement(14, "option");
        // Empty value marks the "none" option. Change cannot parse it as a Guid, so it becomes
        // null, which clears ownership.
        builder.AddAttribute(15, "value");
        builder.AddContent(16, Strings.T("teams.none"));
        builder.CloseElement();
        foreach (var team in this.teams)
        {
            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", team.Id.ToString());
            builder.AddContent(19, team.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderName(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "span");
        builder.AddContent(
            21,
            this.teams.FirstOrDefault(t => t.Id == this.TeamId)?.Name ?? Strings.T("teams.none"));
        builder.CloseElement();
    }

    private async Task Change(ChangeEventArgs e)
    {
        var team = Guid.TryParse(e.Value?.ToString(), out var g) ? g : (Guid?)null;
        // Any Kind other than "target" is treated as a certificate.
        if (this.Kind == "target")
        {
            await this.TeamSvc.SetTargetTeamAsync(this.Id, team);
        }
        else
        {
            await this.TeamSvc.SetCertificateTeamAsync(this.Id, team);
        }

        // The assignment is saved before it is logged. The name is looked up from the cached list,
        // and "-" is logged for unassignment.
        await this.AuditSvc.LogAsync(
            "team.assign",
            this.Kind == "target" ? "TargetSystem" : "Certificate",
            $"{this.Id} -> {this.teams.FirstOrDefault(t => t.Id == team)?.Name ?? "-"}");
        this.TeamId = team;
        // Local state is updated and then the parent is notified, so @bind-TeamId callers stay in
        // step.
        await this.TeamIdChanged.InvokeAsync(team);
    }
}
