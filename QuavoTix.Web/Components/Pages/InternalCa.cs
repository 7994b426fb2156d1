#pragma warning disable 219, 612, 618
#nullable restore
#nullable disable

namespace QuavoTix.Web.Components.Pages
{
    #line default
    using global::Microsoft.AspNetCore.Components;
#nullable restore
#line (1,2)-(20,47) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/internal-ca")]
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute(Roles = "Admin,Operator")]
    public partial class InternalCa : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "cp");
            __builder.OpenElement(2, "h3");
            __builder.AddContent(3, QuavoTix.Web.Localization.Strings.T("internalca.title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(4, "\n");
            // Every issuing card sits inside this gate. The status alert below is outside it, so
            // messages still render whatever the gate shows.
            __builder.OpenComponent<QuavoTix.Web.Components.Shared.DirectIssueGate>(5);
            __builder.AddAttribute(6, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "cp-card");
                __builder2.AddAttribute(9, "style", "margin-bottom: var(--cp-space);");
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "cp-card-body");
                __builder2.OpenElement(12, "h6");
                __builder2.AddAttribute(13, "class", "cp-sect");
                __builder2.AddMarkupContent(14, "<span class=\"bi bi-shield-check\"></span> ");
                __builder2.AddContent(15, QuavoTix.Web.Localization.Strings.T("internalca.issueTitle"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(16, "\n    ");
                __builder2.OpenElement(17, "div");
                __builder2.AddAttribute(18, "class", "cp-form-row");
                __builder2.OpenElement(19, "div");
                __builder2.OpenElement(20, "label");
                __builder2.AddAttribute(21, "class", "form-label");
                __builder2.AddContent(22, QuavoTix.Web.Localization.Strings.T("internalca.subject"));
                __builder2.CloseElement();
                __builder2.OpenElement(23, "input");
                __builder2.AddAttribute(24, "class", "form-control");
                __builder2.AddAttribute(25, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (35,11)-(35,18) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
 subject

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(26, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => subject = __value, 
#nullable restore
#line (35,11)-(35,18) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                     subject

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (35,11)-(35,18) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                     subject

#line default
#line hidden
#nullable disable
                ));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(27, "\n        ");
                __builder2.OpenElement(28, "div");
                __builder2.OpenElement(29, "label");
                __builder2.AddAttribute(30, "class", "form-label");
                __builder2.AddContent(31, QuavoTix.Web.Localization.Strings.T("internalca.sans"));
                __builder2.CloseElement();
                __builder2.OpenElement(32, "input");
                __builder2.AddAttribute(33, "class", "form-control");
                __builder2.AddAttribute(34, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (39,11)-(39,15) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
 sans

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(35, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => sans = __value, 
#nullable restore
#line (39,11)-(39,15) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                               sans

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (39,11)-(39,15) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                               sans

#line default
#line hidden
#nullable disable
                ));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(36, "\n        ");
                __builder2.OpenElement(37, "div");
                __builder2.AddAttribute(38, "style", "max-width: 9rem;");
                __builder2.OpenElement(39, "label");
                __builder2.AddAttribute(40, "class", "form-label");
                __builder2.AddContent(41, QuavoTix.Web.Localization.Strings.T("internalca.validity"));
                __builder2.CloseElement();
                __builder2.OpenElement(42, "input");
                // Number inputs are bound to string fields with the invariant culture, so values
                // round-trip without locale separators. Parsing happens only on submit.
                __builder2.AddAttribute(43, "type", "number");
                __builder2.AddAttribute(44, "class", "form-control cp-mono");
                __builder2.AddAttribute(45, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (43,83)-(43,91) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
 validity

#line default
#line hidden
#nullable disable
                , global::System.Globalization.CultureInfo.InvariantCulture));
                __builder2.AddAttribute(46, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => validity = __value, 
#nullable restore
#line (43,83)-(43,91) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                validity

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (43,83)-(43,91) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                               validity

#line default
#line hidden
#nullable disable
                , global::System.Globalization.CultureInfo.InvariantCulture));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(47, "\n        ");
                __builder2.OpenElement(48, "div");
                __builder2.AddMarkupContent(49, "<label class=\"form-label\">&nbsp;</label>");
                __builder2.OpenElement(50, "button");
                __builder2.AddAttribute(51, "class", "btn btn-primary");
                __builder2.AddAttribute(52, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (46,61)-(46,68) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                      Issue

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(53, "disabled", 
#nullable restore
#line (46,78)-(46,82) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
               busy

#line default
#line hidden
#nullable disable
                );
                __builder2.AddContent(54, 
#nullable restore
#line (46,85)-(46,125) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                          busy ? QuavoTix.Web.Localization.Strings.T("certs.processing") : QuavoTix.Web.Localization.Strings.T("internalca.issue")

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(55, "\n    ");
                __builder2.OpenElement(56, "button");
                __builder2.AddAttribute(57, "class", "btn btn-outline-secondary btn-sm");
                __builder2.AddAttribute(58, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (49,78)-(49,85) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                     Ensure

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddContent(59, QuavoTix.Web.Localization.Strings.T("internalca.ensure"));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(60, "\n\n");
                __builder2.OpenElement(61, "div");
                __builder2.AddAttribute(62, "class", "cp-card");
                __builder2.AddAttribute(63, "style", "margin-bottom: var(--cp-space);");
                __builder2.OpenElement(64, "div");
                __builder2.AddAttribute(65, "class", "cp-card-body");
                __builder2.OpenElement(66, "h6");
                __builder2.AddAttribute(67, "class", "cp-sect");
                __builder2.AddMarkupContent(68, "<span class=\"bi bi-building\"></span> ");
                __builder2.AddContent(69, QuavoTix.Web.Localization.Strings.T("adcs.title"));
                __builder2.CloseElement();
#nullable restore
#line (54,5)-(73,6) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
    // The license check comes first. An unlicensed install always sees the lock, whatever the AD
    // CS configuration says, and only a licensed one can reach the disabled note.
    if (!License.Has("adcs"))
    {
        __builder2.OpenComponent<global::QuavoTix.Web.Components.Shared.LicenseLock>(70);
        __builder2.CloseComponent();
    }
    else if (!Adcs.Enabled)
    {
        __builder2.OpenElement(71, "p");
        __builder2.AddAttribute(72, "class", "cp-hint mb-0");
        __builder2.AddContent(73, QuavoTix.Web.Localization.Strings.T("adcs.disabled"));
        __builder2.CloseElement();
    }
    else
    {
        __builder2.OpenElement(74, "p");
        __builder2.AddAttribute(75, "class", "cp-hint");
        __builder2.AddContent(76, QuavoTix.Web.Localization.Strings.T("adcs.note"));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(77, "\n        ");
        __builder2.OpenElement(78, "div");
        __builder2.AddAttribute(79, "class", "cp-form-row");
        __builder2.OpenElement(80, "div");
        __builder2.OpenElement(81, "label");
        __builder2.AddAttribute(82, "class", "form-label");
        __builder2.AddContent(83, QuavoTix.Web.Localization.Strings.T("internalca.subject"));
        __builder2.CloseElement();
        __builder2.OpenElement(84, "input");
        __builder2.AddAttribute(85, "class", "form-control");
        __builder2.AddAttribute(86, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (85,15)-(85,24) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
     adSubject

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(87, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => adSubject = __value, 
#nullable restore
#line (85,15)-(85,24) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                           adSubject

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (85,15)-(85,24) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                           adSubject

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(88, "\n            ");
        __builder2.OpenElement(89, "div");
        __builder2.OpenElement(90, "label");
        __builder2.AddAttribute(91, "class", "form-label");
        __builder2.AddContent(92, QuavoTix.Web.Localization.Strings.T("internalca.sans"));
        __builder2.CloseElement();
        __builder2.OpenElement(93, "input");
        __builder2.AddAttribute(94, "class", "form-control");
        __builder2.AddAttribute(95, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (89,15)-(89,21) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
     adSans

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(96, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => adSans = __value, 
#nullable restore
#line (89,15)-(89,21) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                        adSans

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (89,15)-(89,21) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                        adSans

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(97, "\n            ");
        __builder2.OpenElement(98, "div");
        __builder2.AddMarkupContent(99, "<label class=\"form-label\">&nbsp;</label>");
        __builder2.OpenElement(100, "button");
        __builder2.AddAttribute(101, "class", "btn btn-primary");
        __builder2.AddAttribute(102, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (92,66)-(92,78) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                      IssueAdcs

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(103, "disabled", 
#nullable restore
#line (92,92)-(92,96) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                   busy

#line default
#line hidden
#nullable disable
        );
        __builder2.AddContent(104, QuavoTix.Web.Localization.Strings.T("adcs.request"));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(105, "\n        ");
        __builder2.OpenElement(106, "div");
        __builder2.AddAttribute(107, "class", "cp-form-row");
        __builder2.AddAttribute(108, "style", "margin-bottom: 0;");
        __builder2.OpenElement(109, "div");
        __builder2.AddAttribute(110, "style", "max-width: 12rem;");
        __builder2.OpenElement(111, "label");
        __builder2.AddAttribute(112, "class", "form-label");
        __builder2.AddContent(113, QuavoTix.Web.Localization.Strings.T("adcs.requestId"));
        __builder2.CloseElement();
        __builder2.OpenElement(114, "input");
        __builder2.AddAttribute(115, "class", "form-control cp-mono");
        __builder2.AddAttribute(116, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (95,54)-(95,63) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
     adRequestId

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(117, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => adRequestId = __value, 
#nullable restore
#line (95,54)-(95,63) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                    adRequestId

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (95,54)-(95,63) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                    adRequestId

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(118, "\n            ");
        __builder2.OpenElement(119, "div");
        __builder2.AddMarkupContent(120, "<label class=\"form-label\">&nbsp;</label>");
        __builder2.OpenElement(121, "button");
        __builder2.AddAttribute(122, "class", "btn btn-outline-primary");
        __builder2.AddAttribute(123, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (98,72)-(98,87) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                      RetrieveAdcs

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(124, "disabled", 
#nullable restore
#line (98,101)-(98,105) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                   busy

#line default
#line hidden
#nullable disable
        );
        __builder2.AddContent(125, QuavoTix.Web.Localization.Strings.T("adcs.retrieve"));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    }

#line default
#line hidden
#nullable disable
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(126, "\n\n");
                __builder2.OpenElement(127, "div");
                __builder2.AddAttribute(128, "class", "cp-card");
                __builder2.AddAttribute(129, "style", "margin-bottom: var(--cp-space);");
                __builder2.OpenElement(130, "div");
                __builder2.AddAttribute(131, "class", "cp-card-body");
                __builder2.OpenElement(132, "h6");
                __builder2.AddAttribute(133, "class", "cp-sect");
                __builder2.AddMarkupContent(134, "<span class=\"bi bi-key\"></span> ");
                __builder2.AddContent(135, QuavoTix.Web.Localization.Strings.T("kot.title"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(136, "\n    ");
                __builder2.OpenElement(137, "p");
                __builder2.AddAttribute(138, "class", "cp-hint");
                __builder2.AddContent(139, QuavoTix.Web.Localization.Strings.T("kot.note"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(140, "\n    ");
                __builder2.OpenElement(141, "div");
                __builder2.AddAttribute(142, "class", "cp-form-row");
                __builder2.OpenElement(143, "div");
                __builder2.OpenElement(144, "label");
                __builder2.AddAttribute(145, "class", "form-label req");
                __builder2.AddContent(146, QuavoTix.Web.Localization.Strings.T("kot.target"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(147, "\n            ");
                __builder2.OpenElement(148, "select");
                __builder2.AddAttribute(149, "class", "form-select");
                __builder2.AddAttribute(150, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (103,26)-(103,35) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
         kotTarget

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(151, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => kotTarget = __value, 
#nullable restore
#line (103,26)-(103,35) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                  kotTarget

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (103,26)-(103,35) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                  kotTarget

#line default
#line hidden
#nullable disable
                ));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.OpenElement(152, "option");
                // The placeholder option has an empty value, so choosing it sets kotTarget to ""
                // and fails the Guid check on submit.
                __builder2.AddAttribute(153, "value");
                __builder2.AddMarkupContent(154, "—");
                __builder2.CloseElement();
#nullable restore
#line (105,13)-(105,42) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                foreach (var tg in csrTargets)
                {

#line default
#line hidden
#nullable disable
                    __builder2.OpenElement(155, "option");
                    __builder2.AddAttribute(156, "value", (
#nullable restore
#line (107,47)-(107,55) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                           tg.Id

#line default
#line hidden
#nullable disable
                    ));
                    __builder2.AddContent(157, 
#nullable restore
#line (107,58)-(107,65) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                         tg.Name

#line default
#line hidden
#nullable disable
                    );
                    __builder2.AddContent(158, " (");
                    __builder2.AddContent(159, 
#nullable restore
#line (107,69)-(107,104) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                             QuavoTix.Web.Components.Shared.ConnSchema.TypeLabel(tg.Type)

#line default
#line hidden
#nullable disable
                    );
                    __builder2.AddContent(160, ")");
                    __builder2.CloseElement();
#nullable restore
#line (108,13)-(108,17) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                }

#line default
#line hidden
#nullable disable
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(161, "\n        ");
                __builder2.OpenElement(162, "div");
                __builder2.OpenElement(163, "label");
                __builder2.AddAttribute(164, "class", "form-label req");
                __builder2.AddContent(165, QuavoTix.Web.Localization.Strings.T("kot.cn"));
                __builder2.CloseElement();
                __builder2.OpenElement(166, "input");
                __builder2.AddAttribute(167, "class", "form-control cp-mono");
                __builder2.AddAttribute(168, "placeholder", "www.example.com");
                __builder2.AddAttribute(169, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (111,66)-(111,71) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                  kotCn

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(170, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => kotCn = __value, 
#nullable restore
#line (111,66)-(111,71) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                    kotCn

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (111,66)-(111,71) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                    kotCn

#line default
#line hidden
#nullable disable
                ));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(171, "\n        ");
                __builder2.OpenElement(172, "div");
                __builder2.OpenElement(173, "label");
                __builder2.AddAttribute(174, "class", "form-label");
                __builder2.AddContent(175, QuavoTix.Web.Localization.Strings.T("internalca.sans"));
                __builder2.CloseElement();
                __builder2.OpenElement(176, "input");
                __builder2.AddAttribute(177, "class", "form-control cp-mono");
                __builder2.AddAttribute(178, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (114,66)-(114,73) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                   kotSans

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(179, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => kotSans = __value, 
#nullable restore
#line (114,66)-(114,73) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                     kotSans

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (114,66)-(114,73) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                     kotSans

#line default
#line hidden
#nullable disable
                ));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(180, "\n        ");
                __builder2.OpenElement(181, "div");
                __builder2.OpenElement(182, "label");
                __builder2.AddAttribute(183, "class", "form-label");
                __builder2.AddContent(184, QuavoTix.Web.Localization.Strings.T("kot.issuer"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(185, "\n            ");
                __builder2.OpenElement(186, "select");
                __builder2.AddAttribute(187, "class", "form-select");
                __builder2.AddAttribute(188, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (117,26)-(117,36) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
         kotIssuer

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(189, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => kotIssuer = __value, 
#nullable restore
#line (117,26)-(117,36) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                   kotIssuer

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (117,26)-(117,36) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                   kotIssuer

#line default
#line hidden
#nullable disable
                ));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.OpenElement(190, "option");
                __builder2.AddAttribute(191, "value", "internalca");
                __builder2.AddContent(192, QuavoTix.Web.Localization.Strings.T("internalca.title"));
                __builder2.CloseElement();
#nullable restore
#line (119,13)-(122,13) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                // The AD CS issuer option appears only when AD CS is both enabled and licensed.
                // Otherwise the default "internalca" is the only choice.
                if (Adcs.Enabled && License.Has("adcs"))
                {

#line default
#line hidden
#nullable disable
                    __builder2.OpenElement(193, "option");
                    __builder2.AddAttribute(194, "value", "adcs");
                    __builder2.AddContent(195, "AD CS");
                    __builder2.CloseElement();
#nullable restore
#line (122,13)-(122,17) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                }

#line default
#line hidden
#nullable disable
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(196, "\n        ");
                __builder2.OpenElement(197, "div");
                __builder2.AddAttribute(198, "style", "max-width: 9rem;");
                __builder2.OpenElement(199, "label");
                __builder2.AddAttribute(200, "class", "form-label");
                __builder2.AddContent(201, QuavoTix.Web.Localization.Strings.T("internalca.validity"));
                __builder2.CloseElement();
                __builder2.OpenElement(202, "input");
                __builder2.AddAttribute(203, "type", "number");
                __builder2.AddAttribute(204, "class", "form-control cp-mono");
                __builder2.AddAttribute(205, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (125,87)-(125,96) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
 kotValidity

#line default
#line hidden
#nullable disable
                , global::System.Globalization.CultureInfo.InvariantCulture));
                __builder2.AddAttribute(206, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => kotValidity = __value, 
#nullable restore
#line (125,87)-(125,96) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                   kotValidity

#line default
#line hidden
#nullable disable
                ), 
#nullable restore
#line (125,87)-(125,96) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                  kotValidity

#line default
#line hidden
#nullable disable
                , global::System.Globalization.CultureInfo.InvariantCulture));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(207, "\n        ");
                __builder2.OpenElement(208, "div");
                __builder2.AddMarkupContent(209, "<label class=\"form-label\">&nbsp;</label>");
                __builder2.OpenElement(210, "button");
                __builder2.AddAttribute(211, "class", "btn btn-primary");
                __builder2.AddAttribute(212, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (128,78)-(128,92) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                   IssueOnTarget

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(213, "disabled", 
#nullable restore
#line (128,106)-(128,110) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                   busy

#line default
#line hidden
#nullable disable
                );
                __builder2.AddContent(214, 
#nullable restore
#line (128,113)-(128,153) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                          busy ? QuavoTix.Web.Localization.Strings.T("certs.processing") : QuavoTix.Web.Localization.Strings.T("kot.run")

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
#nullable restore
#line (132,5)-(134,6) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
    // This hint shows below the form when no supported target exists, while the form itself still
    // renders.
    if (csrTargets.Count == 0)
    {
        __builder2.OpenElement(215, "p");
        __builder2.AddAttribute(216, "class", "cp-hint mb-0");
        __builder2.AddContent(217, QuavoTix.Web.Localization.Strings.T("kot.noTargets"));
        __builder2.CloseElement();
    }

#line default
#line hidden
#nullable disable
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(218, "\n\n");
                __builder2.OpenElement(219, "div");
                __builder2.AddAttribute(220, "class", "cp-card");
                __builder2.AddAttribute(221, "style", "margin-bottom: var(--cp-space);");
                __builder2.OpenElement(222, "div");
                __builder2.AddAttribute(223, "class", "cp-card-body");
                __builder2.OpenElement(224, "h6");
                __builder2.AddAttribute(225, "class", "cp-sect");
                __builder2.AddMarkupContent(226, "<span class=\"bi bi-terminal\"></span> ");
                __builder2.AddContent(227, QuavoTix.Web.Localization.Strings.T("sshca.title"));
                __builder2.CloseElement();
#nullable restore
#line (139,5)-(145,6) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
    // The SSH section follows the same order as AD CS: license lock first, then the configuration
    // note, then the form.
    if (!License.Has("ssh-ca"))
    {
        __builder2.OpenComponent<global::QuavoTix.Web.Components.Shared.LicenseLock>(228);
        __builder2.CloseComponent();
    }
    else if (!QuavoTix.Web.Services.CodeSigning.SshCaEnabled(Cfg))
    {
        __builder2.OpenElement(229, "p");
        __builder2.AddAttribute(230, "class", "cp-hint mb-0");
        __builder2.AddContent(231, QuavoTix.Web.Localization.Strings.T("sshca.disabled"));
        __builder2.CloseElement();
    }
    else
    {
        __builder2.OpenElement(232, "p");
        __builder2.AddAttribute(233, "class", "cp-hint");
        __builder2.AddContent(234, QuavoTix.Web.Localization.Strings.T("sshca.note"));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(235, "\n        ");
        __builder2.OpenElement(236, "label");
        __builder2.AddAttribute(237, "class", "form-label");
        __builder2.AddContent(238, QuavoTix.Web.Localization.Strings.T("sshca.caKey"));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(239, "\n        ");
        __builder2.OpenElement(240, "textarea");
        __builder2.AddAttribute(241, "class", "form-control cp-mono");
        __builder2.AddAttribute(242, "rows", "2");
        __builder2.AddAttribute(243, "readonly");
        __builder2.AddContent(244, 
#nullable restore
#line (153,35)-(153,42) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                 sshCaPub

#line default
#line hidden
#nullable disable
        );
        __builder2.CloseElement();
        __builder2.AddMarkupContent(245, "\n        ");
        __builder2.OpenElement(246, "div");
        __builder2.AddAttribute(247, "class", "cp-form-row");
        __builder2.AddAttribute(248, "style", "margin-top: var(--cp-space);");
        __builder2.OpenElement(249, "div");
        __builder2.AddAttribute(250, "style", "flex: 3;");
        __builder2.OpenElement(251, "label");
        __builder2.AddAttribute(252, "class", "form-label req");
        __builder2.AddContent(253, QuavoTix.Web.Localization.Strings.T("sshca.publicKey"));
        __builder2.CloseElement();
        __builder2.OpenElement(254, "textarea");
        __builder2.AddAttribute(255, "class", "form-control cp-mono");
        __builder2.AddAttribute(256, "rows", "2");
        __builder2.AddAttribute(257, "placeholder", "ssh-ed25519 AAAA… user@laptop");
        __builder2.AddAttribute(258, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (157,68)-(157,74) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
               sshKey

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(259, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => sshKey = __value, 
#nullable restore
#line (157,68)-(157,74) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                     sshKey

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (157,68)-(157,74) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                     sshKey

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(260, "\n        ");
        __builder2.OpenElement(261, "div");
        __builder2.AddAttribute(262, "class", "cp-form-row");
        __builder2.OpenElement(263, "div");
        __builder2.AddAttribute(264, "style", "max-width: 10rem;");
        __builder2.OpenElement(265, "label");
        __builder2.AddAttribute(266, "class", "form-label");
        __builder2.AddContent(267, QuavoTix.Web.Localization.Strings.T("sshca.type"));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(268, "\n                ");
        __builder2.OpenElement(269, "select");
        __builder2.AddAttribute(270, "class", "form-select");
        __builder2.AddAttribute(271, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (162,32)-(162,40) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
             sshType

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(272, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => sshType = __value, 
#nullable restore
#line (162,32)-(162,40) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                      sshType

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (162,32)-(162,40) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                      sshType

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.OpenElement(273, "option");
        __builder2.AddAttribute(274, "value", "user");
        __builder2.AddContent(275, QuavoTix.Web.Localization.Strings.T("sshca.user"));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(276, "\n                    ");
        __builder2.OpenElement(277, "option");
        __builder2.AddAttribute(278, "value", "host");
        __builder2.AddContent(279, QuavoTix.Web.Localization.Strings.T("sshca.host"));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(280, "\n            ");
        __builder2.OpenElement(281, "div");
        __builder2.OpenElement(282, "label");
        __builder2.AddAttribute(283, "class", "form-label req");
        __builder2.AddContent(284, QuavoTix.Web.Localization.Strings.T("sshca.principals"));
        __builder2.CloseElement();
        __builder2.OpenElement(285, "input");
        __builder2.AddAttribute(286, "class", "form-control cp-mono");
        // The placeholder follows the selected certificate type, showing host names for host
        // certificates and user names otherwise.
        __builder2.AddAttribute(287, "placeholder", 
#nullable restore
#line (169,73)-(169,131) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                          sshType == "host" ? "web01.corp.local" : "alice, deploy"

#line default
#line hidden
#nullable disable
        );
        __builder2.AddAttribute(288, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (169,133)-(169,146) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                            sshPrincipals

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(289, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => sshPrincipals = __value, 
#nullable restore
#line (169,133)-(169,146) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                                  sshPrincipals

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (169,133)-(169,146) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                                  sshPrincipals

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(290, "\n            ");
        __builder2.OpenElement(291, "div");
        __builder2.OpenElement(292, "label");
        __builder2.AddAttribute(293, "class", "form-label");
        __builder2.AddContent(294, QuavoTix.Web.Localization.Strings.T("sshca.keyId"));
        __builder2.CloseElement();
        __builder2.OpenElement(295, "input");
        __builder2.AddAttribute(296, "class", "form-control cp-mono");
        __builder2.AddAttribute(297, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (172,53)-(172,63) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                         sshKeyId

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(298, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => sshKeyId = __value, 
#nullable restore
#line (172,53)-(172,63) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                  sshKeyId

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (172,53)-(172,63) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                  sshKeyId

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(299, "\n            ");
        __builder2.OpenElement(300, "div");
        __builder2.AddAttribute(301, "style", "max-width: 9rem;");
        __builder2.OpenElement(302, "label");
        __builder2.AddAttribute(303, "class", "form-label");
        __builder2.AddContent(304, QuavoTix.Web.Localization.Strings.T("sshca.hours"));
        __builder2.CloseElement();
        __builder2.OpenElement(305, "input");
        __builder2.AddAttribute(306, "type", "number");
        __builder2.AddAttribute(307, "class", "form-control cp-mono");
        __builder2.AddAttribute(308, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (176,73)-(176,82) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
 sshHours

#line default
#line hidden
#nullable disable
        , global::System.Globalization.CultureInfo.InvariantCulture));
        __builder2.AddAttribute(309, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => sshHours = __value, 
#nullable restore
#line (176,73)-(176,82) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                sshHours

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (176,73)-(176,82) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                               sshHours

#line default
#line hidden
#nullable disable
        , global::System.Globalization.CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(310, "\n            ");
        __builder2.OpenElement(311, "div");
        __builder2.AddMarkupContent(312, "<label class=\"form-label\">&nbsp;</label>");
        __builder2.OpenElement(313, "button");
        __builder2.AddAttribute(314, "class", "btn btn-primary");
        __builder2.AddAttribute(315, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (179,64)-(179,72) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                      SignSsh

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(316, "disabled", 
#nullable restore
#line (179,85)-(179,89) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                   busy

#line default
#line hidden
#nullable disable
        );
        __builder2.AddContent(317, QuavoTix.Web.Localization.Strings.T("sshca.sign"));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
#nullable restore
#line (182,13)-(187,13) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
            // The result area appears only after a successful signing has filled sshCert.
            if (!string.IsNullOrEmpty(sshCert))
            {

#line default
#line hidden
#nullable disable
                __builder2.OpenElement(318, "label");
                __builder2.AddAttribute(319, "class", "form-label");
                __builder2.AddContent(320, QuavoTix.Web.Localization.Strings.T("sshca.result"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(321, "\n            ");
                __builder2.OpenElement(322, "textarea");
                __builder2.AddAttribute(323, "class", "form-control cp-mono");
                __builder2.AddAttribute(324, "rows", "3");
                __builder2.AddAttribute(325, "readonly");
                __builder2.AddContent(326, 
#nullable restore
#line (184,40)-(184,47) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                 sshCert

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseElement();
#nullable restore
#line (185,13)-(185,17) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line (187,5)-(188,6) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                    
    }

#line default
#line hidden
#nullable disable
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(327, "\n\n");
                __builder2.OpenElement(328, "div");
                __builder2.AddAttribute(329, "class", "cp-card");
                __builder2.AddAttribute(330, "style", "margin-bottom: var(--cp-space);");
                __builder2.OpenElement(331, "div");
                __builder2.AddAttribute(332, "class", "cp-card-body");
                __builder2.OpenElement(333, "h6");
                __builder2.AddAttribute(334, "class", "cp-sect");
                __builder2.AddMarkupContent(335, "<span class=\"bi bi-file-earmark-lock\"></span> ");
                __builder2.AddContent(336, QuavoTix.Web.Localization.Strings.T("codesign.title"));
                __builder2.CloseElement();
#nullable restore
#line (193,5)-(232,6) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
    // With the license present the form always renders. Only the hint text changes when the
    // signing API is off in configuration.
    if (!License.Has("code-signing"))
    {
        __builder2.OpenComponent<global::QuavoTix.Web.Components.Shared.LicenseLock>(337);
        __builder2.CloseComponent();
    }
    else
    {
        __builder2.OpenElement(338, "p");
        __builder2.AddAttribute(339, "class", "cp-hint");
        __builder2.AddContent(340, 
#nullable restore
#line (198,44)-(198,106) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                       QuavoTix.Web.Localization.Strings.T(QuavoTix.Web.Services.CodeSigning.Enabled(Cfg) ? "codesign.note" : "codesign.apiOff")

#line default
#line hidden
#nullable disable
        );
        __builder2.CloseElement();
        __builder2.AddMarkupContent(341, "\n    ");
        __builder2.OpenElement(342, "div");
        __builder2.AddAttribute(343, "class", "cp-form-row");
        __builder2.AddAttribute(344, "style", "margin-bottom: 0;");
        __builder2.OpenElement(345, "div");
        __builder2.OpenElement(346, "label");
        __builder2.AddAttribute(347, "class", "form-label req");
        __builder2.AddContent(348, QuavoTix.Web.Localization.Strings.T("internalca.subject"));
        __builder2.CloseElement();
        __builder2.OpenElement(349, "input");
        __builder2.AddAttribute(350, "class", "form-control");
        __builder2.AddAttribute(351, "placeholder", "CN=Corp Code Signing, O=Corp");
        __builder2.AddAttribute(352, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (201,69)-(201,77) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                       csSubject

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(353, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => csSubject = __value, 
#nullable restore
#line (201,69)-(201,77) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                          csSubject

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (201,69)-(201,77) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                                          csSubject

#line default
#line hidden
#nullable disable
        ));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(354, "\n        ");
        __builder2.OpenElement(355, "div");
        __builder2.AddAttribute(356, "style", "max-width: 9rem;");
        __builder2.OpenElement(357, "label");
        __builder2.AddAttribute(358, "class", "form-label");
        __builder2.AddContent(359, QuavoTix.Web.Localization.Strings.T("internalca.validity"));
        __builder2.CloseElement();
        __builder2.OpenElement(360, "input");
        __builder2.AddAttribute(361, "type", "number");
        __builder2.AddAttribute(362, "class", "form-control cp-mono");
        __builder2.AddAttribute(363, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (204,83)-(204,94) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
 csValidity

#line default
#line hidden
#nullable disable
        , global::System.Globalization.CultureInfo.InvariantCulture));
        __builder2.AddAttribute(364, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => csValidity = __value, 
#nullable restore
#line (204,83)-(204,94) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                     csValidity

#line default
#line hidden
#nullable disable
        ), 
#nullable restore
#line (204,83)-(204,94) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                                                                    csValidity

#line default
#line hidden
#nullable disable
        , global::System.Globalization.CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(365, "\n        ");
        __builder2.OpenElement(366, "div");
        __builder2.AddMarkupContent(367, "<label class=\"form-label\">&nbsp;</label>");
        __builder2.OpenElement(368, "button");
        __builder2.AddAttribute(369, "class", "btn btn-primary");
        __builder2.AddAttribute(370, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (207,72)-(207,91) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                      IssueCodeSigning

#line default
#line hidden
#nullable disable
        ));
        __builder2.AddAttribute(371, "disabled", 
#nullable restore
#line (207,105)-(207,109) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                   busy

#line default
#line hidden
#nullable disable
        );
        __builder2.AddContent(372, QuavoTix.Web.Localization.Strings.T("codesign.issue"));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    }

#line default
#line hidden
#nullable disable
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
#nullable restore
#line (236,1)-(238,3) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
// One shared alert serves all sections. msgErr picks the danger style, and otherwise the alert is
// informational.
if (!string.IsNullOrEmpty(msg))
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(373, "div");
            // The CSS class is built by string concatenation, so exactly one of alert-danger or
            // alert-info is always appended.
            __builder.AddAttribute(374, "class", "alert " + (
#nullable restore
#line (237,45)-(237,59) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
                   msgErr ? "alert-danger" : "alert-info"

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(375, 
#nullable restore
#line (237,76)-(237,79) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
       msg

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line (238,3)-(239,2) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
}

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
#line (241,1)-(291,2) "C:\QuavoTix_V1.45\src\QuavoTix.Web\Components\Pages\InternalCa.razor"
    /// <summary>
    /// This flag is shared by all sections. While any action runs, every action button is disabled.
    /// </summary>
    private bool busy;
    private bool msgErr;
    private string? msg;

    private string subject = "CN=internal.example.com";
    private string sans = "internal.example.com";
    /// <summary>
    /// Validity is kept as text and is parsed only when Issue runs.
    /// </summary>
    private string validity = "365";

    private string adSubject = "CN=www.corp.local";
    private string adSans = "www.corp.local";
    private string adRequestId = "";

    /// <summary>
    /// An empty string means no target is chosen, because it is the value of the placeholder
    /// option.
    /// </summary>
    private string kotTarget = "";   // TargetSystemId (guid) — bos = secilmedi
    private string kotCn = "";
    private string kotSans = "";
    /// <summary>
    /// The default must equal the value of the first option, or the select would show a value that
    /// is not in its list.
    /// </summary>
    private string kotIssuer = "internalca"; // "internalca" / "adcs"
    private string kotValidity = "90";

    /// <summary>
    /// This is filled once at initialization. Targets added later appear only after the page
    /// reloads.
    /// </summary>
    private List<QuavoTix.Core.Entities.TargetSystem> csrTargets = new();

    protected override async Task OnInitializedAsync()
    {
        // The page subscribes to language changes so the localized labels re-render. Dispose
        // removes the handler so the service does not keep a dead component alive.
        Lang.Changed += OnChanged;
        var all = await TargetSvc.ListAsync();
        // Only targets whose Type is listed in KeyOnTargetIssuer.SupportedTypes are offered. When
        // none match, the list is empty and the no-targets hint is shown under the form.
        csrTargets = all.Where(t => KeyOnTargetIssuer.SupportedTypes.Contains(t.Type)).ToList();

        // The CA public key is loaded only when SSH CA is both configured and licensed. This is
        // the same condition that gates the SSH section, so sshCaPub stays empty whenever that
        // section is hidden.
        if (CodeSigning.SshCaEnabled(Cfg) && License.Has("ssh-ca"))
        {
            sshCaPub = SshCa.PublicKeyLine();
        }
    }

    /// <summary>
    /// InvokeAsync marshals the re-render onto the renderer's context, because the event can be
    /// raised from outside it.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    // SSH CA
    private string sshCaPub = "";
    private string sshKey = "";
    /// <summary>
    /// The value must be exactly "host" to produce a host certificate. Any other value signs a user
    /// certificate.
    /// </summary>
    private string sshType = "user"; // user | host
    private string sshPrincipals = "";
    private string sshKeyId = "";
    /// <summary>
    /// The hours default of 8 matches the fallback used when parsing fails in SignSsh.
    /// </summary>
    private string sshHours = "8";
    private string sshCert = "";

    // Code-Signing
    private string csSubject = "";
    /// <summary>
    /// The 365-day default matches the fallback in IssueCodeSigning.
    /// </summary>
    private string csValidity = "365";

    /// <summary>
    /// This unsubscribes the same handler that was added in OnInitializedAsync. It must stay paired
    /// with the += above.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;

    /// <summary>
    /// This splits a comma list and drops blank and padded entries. " a, ,b " gives ["a","b"], and
    /// an empty string gives an empty array, never null entries.
    /// </summary>
    private static string[] List(string csv) => csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// This always overwrites both message and error flag together, so a success message never
    /// keeps an earlier error style.
    /// </summary>
    private void Done(string text, bool err = false) { msg = text; msgErr = err; }

    /// <summary>
    /// The name is null when the identity is missing, and callers embed it in key ids and audit
    /// entries as given.
    /// </summary>
    private async Task<string?> UserAsync()
    {
        var st = await AuthState.GetAuthenticationStateAsync();
        return st.User.Identity?.Name;
    }

    /// <summary>
    /// This makes sure the internal CA exists and then reports success. It does not touch busy, so
    /// the other buttons stay enabled during the call.
    /// </summary>
    private async Task Ensure()
    {
        await CaSvc.EnsureCaAsync();
        Done(Strings.T("common.success"));
    }

    private async Task Issue()
    {
        // Every action button binds disabled to busy, so setting it first blocks a second click
        // while the call runs. Clearing msg hides the previous alert. The finally block always
        // resets busy, even when the call throws.
        busy = true; msg = null;
        try
        {
            // Non-numeric validity falls back to 365 days; "abc" gives 365 and "30" gives 30. Zero
            // or negative integers are passed through unchanged.
            var days = int.TryParse(validity, out var d) ? d : 365;
            // Each issuance gets a fresh 24-byte password, and the certificate is then
            // persisted through CertSvc. If persisting throws, the error alert reports it.
            var cert = await CaSvc.IssueAsync(subject, List(sans), days, "certs", SecretGenerator.NewPassword(24));
            await CertSvc.CreateAsync(cert);
            Done(Strings.T("certs.issued") + ": " + cert.Name);
        }
        catch (Exception ex) { Done(Strings.T("common.error") + ": " + ex.Message, true); }
        finally { busy = false; }
    }

    private async Task IssueAdcs()
    {
        busy = true; msg = null;
        try
        {
            // An issue request that the AD CS server holds for approval surfaces as
            // CertificatePendingException, not as a returned certificate.
            var cert = await Adcs.IssueAsync(adSubject, List(adSans), "certs", SecretGenerator.NewPassword(24));
            await CertSvc.CreateAsync(cert);
            Done(Strings.T("certs.issued") + ": " + cert.Name);
        }
        catch (CertificatePendingException ex)
        {
            // A pending request is not an error. Its id is copied into the request-id field so the
            // Retrieve button can collect the certificate later without retyping it.
            adRequestId = ex.RequestId.ToString();
            Done(ex.Message);
        }
        catch (Exception ex) { Done(Strings.T("common.error") + ": " + ex.Message, true); }
        finally { busy = false; }
    }

    private async Task RetrieveAdcs()
    {
        // This is checked before busy is set, so a bad id never disables the buttons. The error
        // text shown is the label of the request-id field. An empty or non-integer id ends here.
        if (!int.TryParse(adRequestId, out var rid)) { Done(Strings.T("adcs.requestId"), true); return; }
        busy = true; msg = null;
        try
        {
            var cert = await Adcs.RetrieveAsync(rid, "certs", SecretGenerator.NewPassword(24));
            await CertSvc.CreateAsync(cert);
            Done(Strings.T("certs.issued") + ": " + cert.Name);
        }
        catch (CertificatePendingException ex)
        {
            // If the request is still pending on retrieval, its message is shown as an info alert
            // and the request id stays in the field for another try.
            Done(ex.Message);
        }
        catch (Exception ex) { Done(Strings.T("common.error") + ": " + ex.Message, true); }
        finally { busy = false; }
    }

    private async Task IssueOnTarget()
    {
        // An empty or malformed target id fails Guid.TryParse, so the blank first option in the
        // target list lands here and shows the required-fields hint. A Common Name of only spaces
        // is rejected the same way.
        if (!Guid.TryParse(kotTarget, out var tid) || string.IsNullOrWhiteSpace(kotCn))
        {
            Done(Strings.T("targets.reqHint"), true);
            return;
        }
        busy = true; msg = null;
        try
        {
            // This uses the same fallback pattern with a 90-day default, matching the initial
            // value of the field.
            var days = int.TryParse(kotValidity, out var d) ? d : 90;
            // The Common Name is trimmed, but the SAN list is split as entered. The issuer value
            // is "internalca" or "adcs", taken from the select.
            var cert = await KeyIssuer.IssueAsync(tid, kotCn.Trim(), List(kotSans), kotIssuer, days, await UserAsync());
            Done(Strings.T("kot.done") + ": " + cert.Name);
        }
        catch (Exception ex) { Done(Strings.T("common.error") + ": " + ex.Message, true); }
        finally { busy = false; }
    }

    private async Task SignSsh()
    {
        // The old certificate text is cleared up front, so a failed signing never leaves the
        // previous result on screen. The result box renders only while sshCert is non-empty.
        busy = true; msg = null; sshCert = "";
        try
        {
            var principals = List(sshPrincipals);
            var host = sshType == "host";
            // The key id falls back to "<user>:<first principal>". For example, user "alice" with
            // principals "deploy, ops" gives "alice:deploy". With no principals the result is
            // "alice:", and with no signed-in name it is ":deploy".
            var kid = !string.IsNullOrWhiteSpace(sshKeyId)
                ? sshKeyId.Trim()
                : $"{await UserAsync()}:{principals.FirstOrDefault()}";
            // Non-numeric hours fall back to 8. Any integer that parses, including 0 or a negative
            // value, is passed to Sign as it is.
            sshCert = SshCa.Sign(sshKey, host, kid, principals, int.TryParse(sshHours, out var h) ? h : 8);
            // The audit entry is written only after Sign returns, so failed signings are not
            // logged here. The entry records type, key id and the principal list joined by commas.
            await Audit.LogAsync("ssh.sign", "SshCa", $"{sshType} {kid} [{string.Join(",", principals)}]", await UserAsync());
            Done(Strings.T("sshca.signed"));
        }
        catch (Exception ex) { Done(Strings.T("common.error") + ": " + ex.Message, true); }
        finally { busy = false; }
    }

    private async Task IssueCodeSigning()
    {
        // An empty or whitespace subject is rejected before any work starts and before busy is
        // set.
        if (string.IsNullOrWhiteSpace(csSubject)) { Done(Strings.T("targets.reqHint"), true); return; }
        busy = true; msg = null;
        try
        {
            // Input with no '=' is treated as a bare name and prefixed. "Corp Signing" becomes
            // "CN=Corp Signing", while "CN=Corp, O=Corp" is kept as typed. An '=' anywhere counts,
            // so "A=B" is kept as is.
            var subject = csSubject.Trim().Contains('=') ? csSubject.Trim() : "CN=" + csSubject.Trim();
            var days = int.TryParse(csValidity, out var d) ? d : 365;
            var cert = await CaSvc.IssueCodeSigningAsync(subject, days, "certs", SecretGenerator.NewPassword(24));
            await CertSvc.CreateAsync(cert);
            // The audit record for code signing carries subject and thumbprint, and it is written
            // only after the certificate has been stored.
            await Audit.LogAsync("codesign.issue", "Certificate", cert.Subject + " " + cert.Thumbprint, await UserAsync());
            // The certificate Id is appended to the message so the operator can find the new
            // record.
            Done(Strings.T("certs.issued") + ": " + cert.Name + " · ID " + cert.Id);
        }
        catch (Exception ex) { Done(Strings.T("common.error") + ": " + ex.Message, true); }
        finally { busy = false; }
    }
#line default
#line hidden
#nullable disable
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ILicenseService License { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IConfiguration Cfg { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IAuditService Audit { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private QuavoTix.Infrastructure.Services.SshCaService SshCa { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private LanguageService Lang { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private AuthenticationStateProvider AuthState { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private KeyOnTargetIssuer KeyIssuer { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ITargetSystemService TargetSvc { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ICertificateService CertSvc { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IAdcsService Adcs { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IInternalCaService CaSvc { get; set; } = default!;
    }
}
#pragma warning restore 1591
