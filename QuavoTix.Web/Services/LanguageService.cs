namespace QuavoTix.Web.Services;

/// <summary>
/// The interface language, shared by every circuit: "tr" or "en". One instance serves the app;
/// <see cref="Current"/> is static so that <see cref="Localization.Strings.T"/> can read it.
/// </summary>
public class LanguageService
{
    private static volatile string current = "tr";

    public static string Current => current;

    /// <summary>Raised after every switch; components re-render on it.</summary>
    public event Action? Changed;

    /// <summary>Switches between Turkish and English.</summary>
    public void Toggle()
    {
        current = current == "tr" ? "en" : "tr";
        Changed?.Invoke();
    }
}
