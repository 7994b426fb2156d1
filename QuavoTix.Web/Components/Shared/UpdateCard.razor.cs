using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using static QuavoTix.Web.Localization.Strings;

namespace QuavoTix.Web.Components.Shared;

public partial class UpdateCard : ComponentBase, IDisposable
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes); reading a larger uploaded package fails with an IOException,
    /// which Offline catches.
    /// </summary>
    const long MaxPackage = 512L * 1024 * 1024;

    [Inject] private UpdateService Updates { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuditService AuditSvc { get; set; } = null!;
    [Inject] private IWebHostEnvironment Env { get; set; } = null!;
    [Inject] private IConfiguration Cfg { get; set; } = null!;

    bool busy, err, confirm;
    string? msg;
    IBrowserFile? manifestFile, packageFile;

    /// <summary>
    /// Dispose removes this handler, so the service does not keep a discarded card alive.
    /// </summary>
    protected override void OnInitialized() => Updates.Changed += OnChanged;

    async Task Check()
    {
        busy = true;
        msg = null;
        err = false;
        // A message is set only when the check returns true; otherwise msg stays cleared.
        if (await Updates.CheckAsync())
            msg = T(Updates.Available ? "upd.found" : "upd.none");
        busy = false;
    }

    async Task ToggleAuto(ChangeEventArgs e)
    {
        busy = true;
        msg = null;
        err = false;
        // The checkbox value arrives as a boxed bool, and any other value counts as off.
        var on = e.Value is true;
        try
        {
            await AppSettingsFile.UpdateAsync(Env, Cfg, root =>
                AppSettingsFile.Section(root, "Updates")["Enabled"] = on);
            await AuditSvc.LogAsync(on ? "update.auto.on" : "update.auto.off", "Update");
            msg = T("settings.saved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            err = true;
            msg = T("common.error") + ": " + ex.Message;
        }
        finally { busy = false; }
    }

    async Task Install(Stream? package)
    {
        busy = true;
        msg = null;
        err = false;
        // Clearing confirm hides the confirmation buttons during and after the install.
        confirm = false;
        try
        {
            var auth = await AuthState.GetAuthenticationStateAsync();
            // An empty name is passed when the user has no identity name.
            await Updates.InstallAsync(auth.User.Identity?.Name ?? "", package);
            msg = T("upd.started");
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or HttpRequestException
                                       or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            err = true;
            msg = T("common.error") + ": " + ex.Message;
        }
        finally { busy = false; }
    }

    async Task Offline()
    {
        busy = true;
        msg = null;
        err = false;
        try
        {
            // The manifest read is capped at 64 KiB (65536 bytes).
            using var reader = new System.IO.StreamReader(manifestFile!.OpenReadStream(65536));
            var manifest = Updates.Accept(await reader.ReadToEndAsync());
            // Accept replaces the latest manifest, so Available now reflects the upload. A version
            // that is not newer returns before the package is opened.
            if (!Updates.Available) { err = true; msg = T("upd.notNewer") + " " + manifest.Version; return; }

            await using var pkg = packageFile!.OpenReadStream(MaxPackage);
            // Install catches its own errors and clears busy, so this catch only sees failures
            // from the manifest or from opening the package.
            await Install(pkg);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            err = true;
            msg = T("common.error") + ": " + ex.Message;
        }
        finally { busy = false; }
    }

    /// <summary>
    /// InvokeAsync marshals the rerender onto the component's dispatcher, since Changed may be
    /// raised from another thread.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Updates.Changed -= OnChanged;
}
