using System.Diagnostics.CodeAnalysis;

namespace QuavoTix.Web.Components;

/// <summary>
/// An empty class that exists only to match the component file of the same name.
/// </summary>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Razor component partial - no @code block here (Routes.razor pattern).")]
public partial class _Imports : Microsoft.AspNetCore.Components.ComponentBase
{
}
