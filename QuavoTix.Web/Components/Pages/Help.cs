using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// User guide and EULA. Shows the markdown bundled next to the app
/// (docs/USER-GUIDE.tr.md / docs/EULA.tr.md), converted to HTML with Markdig.
/// Two routes, one component: /help and /eula.
/// </summary>
[Authorize]
[Route("/help")]
[Route("/eula")]
public class Help : ComponentBase, IDisposable
{
    private string? html;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LanguageService Lang { get; set; } = null!;

    /// <summary>
    /// The route is chosen from the current URL because one component serves both paths. A match on
    /// "eula" is case-insensitive and checks only the start of the path.
    /// </summary>
    private bool IsEula => Nav.ToBaseRelativePath(Nav.Uri)
        .StartsWith("eula", StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp cp-help");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cp-head-row");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "mb-0");
        builder.AddContent(6, Strings.T(IsEula ? "eula.title" : "help.title"));
        builder.CloseElement();
        builder.OpenElement(8, "a");
        builder.AddAttribute(9, "class", "btn btn-outline-secondary ms-auto");
        builder.AddAttribute(10, "href", "feedback");
        builder.AddMarkupContent(11, "<span class=\"bi bi-chat-heart\"></span> ");
        builder.AddContent(12, Strings.T("nav.feedback"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "cp-card");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "cp-card-body cp-help-body");
        // A null html means the markdown file was not found next to the app, and a localised
        // notice is shown instead.
        if (html is null)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "cp-hint mb-0");
            builder.AddContent(20, Strings.T("help.missing"));
            builder.CloseElement();
        }
        else
        {
            // The converted markdown is inserted as raw markup. DisableHtml in Load makes Markdig
            // escape any HTML written in the source file rather than pass it through.
            builder.AddContent(21, (MarkupString)html);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Lang.Changed += OnChanged;
        // Going between /help and /eula keeps this instance and sets no parameter, so the
        // navigation itself is what reloads the document.
        Nav.LocationChanged += OnLocationChanged;
        Load();
    }

    private void Load()
    {
        // Any language other than "en" falls back to the Turkish file. For example, the guide in
        // English is docs/USER-GUIDE.en.md and in any other language docs/USER-GUIDE.tr.md.
        var name = (IsEula ? "EULA." : "USER-GUIDE.") +
                   (LanguageService.Current == "en" ? "en" : "tr") + ".md";
        var path = Path.Combine(AppContext.BaseDirectory, "docs", name);
        if (!File.Exists(path)) { html = null; return; }

        var pipe = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();
        html = Markdown.ToHtml(File.ReadAllText(path), pipe);
    }

    /// <summary>
    /// On a language change the file is reloaded before re-rendering, because the file name depends
    /// on the current language.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Load(); StateHasChanged(); });
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) => OnChanged();

    public void Dispose()
    {
        Lang.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
