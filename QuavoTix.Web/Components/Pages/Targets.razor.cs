using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Only these roles can open the page and, through it, trust fingerprints.
/// </summary>
[Authorize(Roles = "Admin,Operator")]
[Route("/targets")]
public class Targets : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private IAuditService AuditSvc { get; set; } = default!;
    [Inject] private IConnectorFactory ConnectorFactory { get; set; } = default!;
    [Inject] private ITargetSystemService TargetSvc { get; set; } = default!;

    private List<TargetSystem>? targets;
    private string name = "";
    private TargetType type;
    private Dictionary<string, string> fields = new();
    private string? addMsg;

    private TargetSystem? editTarget;
    private string editName = "";
    private TargetType editType;
    private Dictionary<string, string> editFields = new();
    /// <summary>
    /// Kept as a string because the select binds strings. It must match the option values "true"
    /// and "false".
    /// </summary>
    private string editEnabled = "true";
    private string? editMsg;

    private readonly HashSet<Guid> testingIds = new();
    private readonly Dictionary<Guid, string> testResults = new();
    private readonly Dictionary<Guid, string> testErrors = new();
    /// <summary>Trust-on-first-use: per target the fingerprint of a not-yet-
    /// trusted server — offered as "Trust" after the connection test.</summary>
    private readonly Dictionary<Guid, (string Key, string Fp)> pendingTrust = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("targets.title"));
        builder.CloseElement();

        if (targets == null)
        {
            // Placeholder rows shown while the list is loading.
            builder.OpenComponent<SkeletonRows>(4);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "cp-tstats");

            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "cp-stat");
            builder.OpenElement(9, "b");
            builder.AddAttribute(10, "class", "cp-mono");
            builder.AddContent(11, targets.Count);
            builder.CloseElement();
            builder.AddContent(12, " ");
            builder.AddContent(13, Strings.T("targets.total"));
            builder.CloseElement();
            builder.AddMarkupContent(14, " ");

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "cp-stat ok");
            builder.OpenElement(17, "b");
            builder.AddAttribute(18, "class", "cp-mono");
            builder.AddContent(19, targets.Count(x => x.Enabled));
            builder.CloseElement();
            builder.AddContent(20, " ");
            builder.AddContent(21, Strings.T("targets.activeCount"));
            builder.CloseElement();
            builder.AddMarkupContent(22, " ");

            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "cp-stat muted");
            builder.OpenElement(25, "b");
            builder.AddAttribute(26, "class", "cp-mono");
            builder.AddContent(27, targets.Count(x => !x.Enabled));
            builder.CloseElement();
            builder.AddContent(28, " ");
            builder.AddContent(29, Strings.T("targets.disabledCount"));
            builder.CloseElement();
            builder.CloseElement();

            if (targets.Count == 0)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "cp-card");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "cp-card-body");
                builder.OpenElement(34, "p");
                builder.AddAttribute(35, "class", "text-muted mb-0");
                builder.AddContent(36, Strings.T("targets.empty"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "cp-tgrid");
                foreach (var t in targets)
                {
                    builder.OpenElement(39, "div");
                    // The "off" class marks disabled targets. Enabled ones get a trailing space in
                    // the class string.
                    builder.AddAttribute(40, "class", "cp-card cp-tcard " + (t.Enabled ? "" : "off"));
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "cp-card-body");

                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "cp-tcard-head");
                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "cp-tcard-icon bi bi-" + ConnSchema.IconFor(t.Type));
                    builder.CloseElement();
                    builder.AddMarkupContent(47, " ");
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "cp-tcard-titles");
                    builder.OpenElement(50, "span");
                    builder.AddAttribute(51, "class", "cp-tcard-type");
                    builder.AddContent(52, ConnSchema.TypeLabel(t.Type));
                    builder.CloseElement();
                    builder.AddMarkupContent(53, " ");
                    builder.OpenElement(54, "span");
                    builder.AddAttribute(55, "class", "cp-tcard-name");
                    builder.AddContent(56, t.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(57, " ");
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "cp-badge " + (t.Enabled ? "cp-badge-ok" : "cp-badge-muted"));
                    // Disabled targets reuse the disabled-count label as their badge text.
                    builder.AddContent(60, t.Enabled ? Strings.T("common.enabled") : Strings.T("targets.disabledCount"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(61, " ");

                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "cp-tcard-host cp-mono");
                    // The tooltip shows the connection JSON without its secrets. The visible text is
                    // only the host taken from it.
                    builder.AddAttribute(64, "title", ConnSchema.WithoutSecrets(t.ConnectionJson));
                    builder.AddContent(65, ConnSchema.HostOf(t.ConnectionJson));
                    builder.CloseElement();
                    builder.AddMarkupContent(66, " ");

                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "cp-tcard-meta");
                    builder.AddContent(69, Strings.T("targets.createdAt"));
                    builder.AddContent(70, ": ");
                    builder.AddContent(71, t.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"));
                    builder.CloseElement();
                    builder.AddMarkupContent(72, " ");

                    builder.OpenComponent<TeamPicker>(73);
                    builder.AddComponentParameter(74, "Kind", "target");
                    builder.AddComponentParameter(75, "Id", t.Id);
                    builder.AddComponentParameter(76, "TeamId", t.TeamId);
                    builder.AddComponentParameter(77, "TeamIdChanged",
                        EventCallback.Factory.Create<Guid?>(this, v => t.TeamId = v));
                    builder.CloseComponent();

                    // Results are keyed by id, not by object, so they survive Load replacing the
                    // list with fresh instances.
                    if (testResults.TryGetValue(t.Id, out var result))
                    {
                        builder.OpenElement(78, "div");
                        builder.AddAttribute(79, "style", "margin-top: 0.5rem;");
                        if (result == "none")
                        {
                            builder.OpenElement(80, "span");
                            builder.AddAttribute(81, "class", "cp-badge cp-badge-muted");
                            builder.AddContent(82, Strings.T("targets.noConnector"));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(83, "span");
                            builder.AddAttribute(84, "class", "cp-badge " + (result == "ok" ? "cp-badge-ok" : "cp-badge-err"));
                            builder.AddContent(85, result == "ok" ? Strings.T("targets.connOk") : Strings.T("targets.connFail"));
                            builder.CloseElement();
                            if (testErrors.TryGetValue(t.Id, out var error))
                            {
                                builder.OpenElement(86, "div");
                                builder.AddAttribute(87, "class", "small text-danger cp-mono");
                                builder.AddAttribute(88, "style", "margin-top: 0.25rem; word-break: break-all;");
                                builder.AddContent(89, error);
                                builder.CloseElement();
                            }
                            if (pendingTrust.ContainsKey(t.Id))
                            {
                                builder.OpenElement(90, "div");
                                builder.AddAttribute(91, "class", "small");
                                builder.AddAttribute(92, "style", "margin-top: 0.25rem;");
                                builder.AddContent(93, Strings.T("targets.trustHint"));
                                builder.CloseElement();
                                builder.AddMarkupContent(94, " ");
                                builder.OpenElement(95, "button");
                                builder.AddAttribute(96, "class", "btn btn-sm btn-outline-warning");
                                builder.AddAttribute(97, "style", "margin-top: 0.25rem;");
                                builder.AddAttribute(98, "onclick",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, () => TrustFingerprint(t)));
                                builder.AddContent(99, Strings.T("targets.trustBtn"));
                                builder.CloseElement();
                            }
                        }
                        builder.CloseElement();
                    }

                    // Only the cards whose ids are in testingIds show the testing state.
                    var testing = testingIds.Contains(t.Id);
                    builder.OpenElement(100, "div");
                    builder.AddAttribute(101, "class", "cp-tcard-actions");
                    builder.OpenElement(102, "button");
                    builder.AddAttribute(103, "class", "btn btn-sm btn-outline-secondary");
                    builder.AddAttribute(104, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => TestConn(t)));
                    // Disabling the button during a test stops a second run on the same card.
                    builder.AddAttribute(105, "disabled", testing);
                    builder.AddContent(106, testing ? Strings.T("targets.testing") : Strings.T("targets.testConn"));
                    builder.CloseElement();
                    builder.AddMarkupContent(107, " ");
                    builder.OpenElement(108, "button");
                    builder.AddAttribute(109, "class", "btn btn-sm btn-outline-primary");
                    builder.AddAttribute(110, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(t)));
                    builder.AddContent(111, Strings.T("common.edit"));
                    builder.CloseElement();
                    builder.AddMarkupContent(112, " ");
                    builder.OpenElement(113, "button");
                    builder.AddAttribute(114, "class", "btn btn-sm btn-outline-danger");
                    builder.AddAttribute(115, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(t.Id)));
                    builder.AddContent(116, Strings.T("common.delete"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        if (editTarget != null)
        {
            builder.OpenElement(117, "h5");
            builder.AddContent(118, Strings.T("common.edit"));
            builder.AddMarkupContent(119, " — ");
            builder.AddContent(120, editTarget.Name);
            builder.CloseElement();
            builder.AddMarkupContent(121, " ");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "cp-card");
            builder.AddAttribute(124, "style", "margin-bottom: var(--cp-space);");
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "cp-card-body");
            if (editMsg != null)
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "alert alert-warning");
                builder.AddContent(129, editMsg);
                builder.CloseElement();
            }
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "cp-form-row");

            builder.OpenElement(132, "div");
            builder.OpenElement(133, "label");
            builder.AddAttribute(134, "class", "form-label");
            builder.AddContent(135, Strings.T("common.name"));
            builder.CloseElement();
            builder.AddMarkupContent(136, " ");
            builder.OpenElement(137, "input");
            builder.AddAttribute(138, "class", "form-control");
            builder.AddAttribute(139, "value", BindConverter.FormatValue(editName));
            builder.AddAttribute(140, "onchange",
                EventCallback.Factory.CreateBinder(this, v => editName = v, editName));
            // Tells the diff that onchange updates "value", so re-rendering does not overwrite
            // what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(141, " ");

            builder.OpenElement(142, "div");
            builder.OpenElement(143, "label");
            builder.AddAttribute(144, "class", "form-label");
            builder.AddContent(145, Strings.T("common.type"));
            builder.CloseElement();
            builder.AddMarkupContent(146, " ");
            builder.OpenElement(147, "select");
            builder.AddAttribute(148, "class", "form-select");
            builder.AddAttribute(149, "value", editType.ToString());
            builder.AddAttribute(150, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, OnEditTypeChanged));
            builder.OpenComponent<TypeOptions>(151);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(152, " ");

            builder.OpenElement(153, "div");
            builder.OpenElement(154, "label");
            builder.AddAttribute(155, "class", "form-label");
            builder.AddContent(156, Strings.T("common.enabled"));
            builder.CloseElement();
            builder.AddMarkupContent(157, " ");
            builder.OpenElement(158, "select");
            builder.AddAttribute(159, "class", "form-select");
            builder.AddAttribute(160, "value", BindConverter.FormatValue(editEnabled));
            builder.AddAttribute(161, "onchange",
                EventCallback.Factory.CreateBinder(this, v => editEnabled = v, editEnabled));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(162, "option");
            builder.AddAttribute(163, "value", "true");
            builder.AddContent(164, Strings.T("common.yes"));
            builder.CloseElement();
            builder.AddMarkupContent(165, " ");
            builder.OpenElement(166, "option");
            builder.AddAttribute(167, "value", "false");
            builder.AddContent(168, Strings.T("common.no"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(169, " ");
            builder.OpenComponent<ConnFields>(170);
            builder.AddComponentParameter(171, "Schema", ConnSchema.For(editType));
            builder.AddComponentParameter(172, "Model", editFields);
            builder.CloseComponent();
            builder.AddMarkupContent(173, " ");
            builder.OpenElement(174, "div");
            builder.OpenElement(175, "button");
            builder.AddAttribute(176, "class", "btn btn-primary");
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEdit));
            builder.AddContent(178, Strings.T("common.save"));
            builder.CloseElement();
            builder.AddMarkupContent(179, " ");
            builder.OpenElement(180, "button");
            builder.AddAttribute(181, "class", "btn btn-secondary ms-1");
            builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(183, Strings.T("common.cancel"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(184, "h5");
        builder.AddContent(185, Strings.T("targets.new"));
        builder.CloseElement();
        builder.AddMarkupContent(186, " ");
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "cp-card");
        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "class", "cp-card-body");
        if (addMsg != null)
        {
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "alert alert-warning");
            builder.AddContent(193, addMsg);
            builder.CloseElement();
        }
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "cp-form-row");

        builder.OpenElement(196, "div");
        builder.OpenElement(197, "label");
        builder.AddAttribute(198, "class", "form-label");
        builder.AddContent(199, Strings.T("common.name"));
        builder.CloseElement();
        builder.AddMarkupContent(200, " ");
        builder.OpenElement(201, "input");
        builder.AddAttribute(202, "class", "form-control");
        builder.AddAttribute(203, "placeholder", Strings.T("common.name"));
        builder.AddAttribute(204, "value", BindConverter.FormatValue(name));
        builder.AddAttribute(205, "onchange",
            EventCallback.Factory.CreateBinder(this, v => name = v, name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(206, " ");

        builder.OpenElement(207, "div");
        builder.OpenElement(208, "label");
        builder.AddAttribute(209, "class", "form-label");
        builder.AddContent(210, Strings.T("common.type"));
        builder.CloseElement();
        builder.AddMarkupContent(211, " ");
        builder.OpenElement(212, "select");
        builder.AddAttribute(213, "class", "form-select");
        builder.AddAttribute(214, "value", type.ToString());
        builder.AddAttribute(215, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, OnTypeChanged));
        builder.OpenComponent<TypeOptions>(216);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(217, " ");
        builder.OpenComponent<ConnFields>(218);
        builder.AddComponentParameter(219, "Schema", ConnSchema.For(type));
        builder.AddComponentParameter(220, "Model", fields);
        builder.CloseComponent();
        builder.AddMarkupContent(221, " ");
        builder.OpenElement(222, "div");
        builder.OpenElement(223, "button");
        builder.AddAttribute(224, "class", "btn btn-primary");
        builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(226, Strings.T("common.add"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        // Seeds the add form with the defaults of the initial type, which is the enum's default
        // value.
        fields = ConnSchema.Seed(ConnSchema.For(type), null);
        // The first render runs while Load is awaited, so targets stays null and the skeleton
        // shows until the list arrives; a failed load reaches the renderer.
        await Load();
    }

    private async Task Load()
    {
        // A null list means still loading. An empty list means no targets and shows the empty card
        // instead.
        targets = await TargetSvc.ListAsync();
        // Goes through InvokeAsync, so the re-render runs on the renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Language changes may be raised outside the renderer's context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task Add()
    {
        addMsg = null;
        // A blank name is ignored without a message. Validation runs only after a name is present.
        if (string.IsNullOrWhiteSpace(name)) return;
        var schema = ConnSchema.For(type);
        if (!ConnSchema.Validate(schema, fields, out var verr)) { addMsg = verr; return; }
        // A new target has no stored values, so an empty dictionary is passed where editing passes
        // the current ones.
        var json = ConnSchema.Build(schema, fields, new Dictionary<string, string>());
        // The name is stored trimmed. The entered value is only checked for being blank.
        await TargetSvc.CreateAsync(new TargetSystem { Name = name.Trim(), Type = type, ConnectionJson = json });
        name = "";
        // The chosen type is kept, and its fields are reseeded with defaults for the next entry.
        fields = ConnSchema.Seed(ConnSchema.For(type), null);
        await Load();
    }

    private void StartEdit(TargetSystem t)
    {
        editTarget = t;
        editName = t.Name;
        editType = t.Type;
        var cur = ConnSchema.Parse(t.ConnectionJson);
        // Fields are seeded from the current schema with the stored values. Any stored key outside
        // the schema is not shown in the form.
        editFields = ConnSchema.Seed(ConnSchema.For(t.Type), cur);
        editEnabled = t.Enabled ? "true" : "false";
        editMsg = null;
    }

    private async Task SaveEdit()
    {
        // A blank name returns silently, without a message.
        if (editTarget == null || string.IsNullOrWhiteSpace(editName)) return;
        editMsg = null;
        var schema = ConnSchema.For(editType);
        if (!ConnSchema.Validate(schema, editFields, out var verr)) { editMsg = verr; return; }
        // Must be parsed before ConnectionJson is overwritten below. The stored values are handed
        // to Build alongside the edited fields.
        var current = ConnSchema.Parse(editTarget.ConnectionJson);
        // Edits are written onto the listed instance itself, just before saving, and not earlier.
        editTarget.Name = editName.Trim();
        editTarget.Type = editType;
        editTarget.ConnectionJson = ConnSchema.Build(schema, editFields, current);
        // editEnabled holds the select's string, so only exactly "true" enables the target.
        editTarget.Enabled = editEnabled == "true";
        await TargetSvc.UpdateAsync(editTarget);
        // Closing the form before Load keeps it from showing the instance that the reload
        // replaces.
        editTarget = null;
        await Load();
    }

    private void OnTypeChanged(ChangeEventArgs e)
    {
        // An unparseable or missing option value falls back to the enum's default type instead of
        // throwing.
        type = Enum.TryParse<TargetType>(e.Value?.ToString(), out var v) ? v : default;
        var nf = new Dictionary<string, string>();
        // A key present in both the old and new schema keeps what the user typed. A new key gets
        // the schema default, or "" when the default is null.
        foreach (var f in ConnSchema.For(type)) nf[f.Key] = fields.GetValueOrDefault(f.Key, f.Def ?? "") ?? f.Def ?? "";
        fields = nf;
        addMsg = null;
    }

    private void OnEditTypeChanged(ChangeEventArgs e)
    {
        // Same fallback as the add form, applied to the edit form.
        editType = Enum.TryParse<TargetType>(e.Value?.ToString(), out var v) ? v : default;
        var nf = new Dictionary<string, string>();
        // Same carry-over rule as the add form, so switching type while editing keeps values for
        // shared keys.
        foreach (var f in ConnSchema.For(editType)) nf[f.Key] = editFields.GetValueOrDefault(f.Key, f.Def ?? "") ?? f.Def ?? "";
        editFields = nf;
        editMsg = null;
    }

    /// <summary>
    /// Only the form is dropped. Edits live in the edit* fields until SaveEdit, so the listed
    /// target is unchanged.
    /// </summary>
    private void CancelEdit() => editTarget = null;

    private async Task Delete(Guid id)
    {
        await TargetSvc.DeleteAsync(id);
        // The deleted id's cached result is dropped, so the badge does not outlive the card.
        testResults.Remove(id);
        await Load();
    }

    private async Task TestConn(TargetSystem t)
    {
        testingIds.Add(t.Id);
        testErrors.Remove(t.Id);
        // Clears the previous error and trust offer so the card shows only the outcome of this
        // run.
        pendingTrust.Remove(t.Id);
        // Renders the disabled button and the "testing" label before the awaited call starts.
        StateHasChanged();
        try
        {
            var conn = ConnectorFactory.Get(t.Type);
            // "none" is a marker for the no-connector badge, not a failure. The return still
            // passes through finally, so the button is enabled again.
            if (conn == null) { testResults[t.Id] = "none"; return; }
            // The render code reads only "ok", "err" and "none". Any other value would show as a
            // failure.
            testResults[t.Id] = await conn.TestConnectionAsync(t) ? "ok" : "err";
        }
        catch (UntrustedServerException ex)
        {
            testResults[t.Id] = "err";
            testErrors[t.Id] = ex.Message;
            // The key and fingerprint come from the exception and are kept per target id until the
            // user trusts them or runs another test.
            pendingTrust[t.Id] = (ex.TrustKey, ex.Fingerprint);
        }
        catch (Exception ex)
        {
            testResults[t.Id] = "err";
            testErrors[t.Id] = ex.Message;
        }
        finally
        {
            // Always reset, even after an exception, so the test button never stays disabled. Only
            // this card's entry goes, so a test still running on another card stays marked.
            testingIds.Remove(t.Id);
            StateHasChanged();
        }
    }

    /// <summary>Persists the offered fingerprint under its trust key and
    /// re-runs the test, so the user never types the hex by hand.</summary>
    private async Task TrustFingerprint(TargetSystem t)
    {
        // Remove takes the offer out and returns it in one step. A second click before the next
        // render finds nothing and returns, so the fingerprint is stored and audited only once per
        // offer.
        if (!pendingTrust.Remove(t.Id, out var trust)) return;
        // Starts from the stored connection values, so every other setting is kept and only the
        // trust key is added or overwritten.
        var cur = ConnSchema.Parse(t.ConnectionJson);
        cur[trust.Key] = trust.Fp;
        // The whole connection JSON is rewritten from the parsed dictionary, indented, instead of
        // going through ConnSchema.Build.
        t.ConnectionJson = System.Text.Json.JsonSerializer.Serialize(cur,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Persist before auditing and re-testing, so the audit entry and the new test both see the
        // stored fingerprint.
        await TargetSvc.UpdateAsync(t);
        // The audit detail holds the target name, the trust key and the fingerprint, so the
        // accepted value can be traced later.
        await AuditSvc.LogAsync("target.trust", "TargetSystem", $"{t.Name}: {trust.Key}={trust.Fp}", null);
        // Re-running the test shows at once whether the trusted fingerprint now lets the
        // connection through. TestConn clears pendingTrust again first, so a new offer appears
        // only if the server is still untrusted.
        await TestConn(t);
    }

    /// <summary>
    /// Unsubscribing keeps the language service from holding and re-rendering a disposed page.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
