using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Diagnostics.CodeAnalysis;

namespace QuavoTix.Web.Components;

[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Razor component partial - generated base type has protected members; no @code block here.")]
public class App : ComponentBase
{
    // Cache-bust for the CSS links. Falls back to "0" if the
    // assembly version isn't readable.
    private static readonly string AssetVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "0";

    private const string HeadMarkup =
        "<meta charset=\"utf-8\">\r\n" +
        "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n" +
        "    <base href=\"/\">\r\n" +
        "    <link rel=\"preconnect\" href=\"https://fonts.googleapis.com\">\r\n" +
        "    <link rel=\"preconnect\" href=\"https://fonts.gstatic.com\" crossorigin>\r\n" +
        "    <link href=\"https://fonts.googleapis.com/css2?family=Inter:wght@400;500;600;700&display=swap\" rel=\"stylesheet\">\r\n" +
        "    <link rel=\"stylesheet\" href=\"bootstrap-icons/bootstrap-icons.min.css\">\r\n" +
        "    <link rel=\"stylesheet\" href=\"bootstrap/bootstrap.min.css\">\r\n" +
        "    ";

    private const string EarlyPaintScript =
        "<script>\r\n" +
        "        // Early-paint theme template (v1.19.0) — runs before CSS paint, anti-flash.\r\n" +
        "        // localStorage keys: cp.theme (auto|light|dark), cp.accent (blue|violet|teal|pink), cp.motion (on|off).\r\n" +
        "        (function () {\r\n" +
        "            function read(k, fallback) { try { return localStorage.getItem(k) || fallback; } catch (e) { return fallback; } }\r\n" +
        "            function resolveTheme(t) {\r\n" +
        "                if (t === 'auto') return window.matchMedia('(prefers-color-scheme: dark)').matches ? 'dark' : 'light';\r\n" +
        "                return t === 'dark' ? 'dark' : 'light';\r\n" +
        "            }\r\n" +
        "            function apply() {\r\n" +
        "                var r = document.documentElement;\r\n" +
        "                r.setAttribute('data-theme', resolveTheme(read('cp.theme', 'auto')));\r\n" +
        "                r.setAttribute('data-accent', read('cp.accent', 'blue'));\r\n" +
        "                r.setAttribute('data-motion', read('cp.motion', 'on'));\r\n" +
        "            }\r\n" +
        "            apply();\r\n" +
        "            window.cpApplyTheme = apply;\r\n" +
        "            window.cpSetTheme = function (v) { try { localStorage.setItem('cp.theme', v); } catch (e) { } apply(); };\r\n" +
        "            window.cpSetAccent = function (v) { try { localStorage.setItem('cp.accent', v); } catch (e) { } apply(); };\r\n" +
        "            window.cpSetMotion = function (v) { try { localStorage.setItem('cp.motion', v); } catch (e) { } apply(); };\r\n" +
        "            // Sidebar: comma-separated list of open nav groups (cp.nav).\r\n" +
        "            window.cpNavGet = function () { return read('cp.nav', ''); };\r\n" +
        "            window.cpNavSet = function (v) { try { localStorage.setItem('cp.nav', v); } catch (e) { } };\r\n" +
        "            // Idle sign-out + session watch, started by MainLayout on signed-in pages.\r\n" +
        "            // cp.activity: last user activity (shared by tabs); cp.logout: \"<reason>:<time>\" sign-out broadcast.\r\n" +
        "            var idleMs = 0, lastPing = 0, lastTouch = 0, leaving = false;\r\n" +
        "            function write(k, v) { try { localStorage.setItem(k, v); } catch (e) { } }\r\n" +
        "            function leave(url) { if (!leaving) { leaving = true; location.replace(url); } }\r\n" +
        "            function loginUrl(reason) { return reason === 'idle' ? '/login?error=idle' : reason === 'ended' ? '/login?error=ended' : '/login'; }\r\n" +
        "            function ping() {\r\n" +
        "                lastPing = Date.now();\r\n" +
        "                fetch('/api/auth/ping', { cache: 'no-store', credentials: 'same-origin' })\r\n" +
        "                    .then(function (r) { if (r.status === 401) leave(loginUrl('ended')); })\r\n" +
        "                    .catch(function () { /* offline or restarting: Blazor's reconnect UI covers it */ });\r\n" +
        "            }\r\n" +
        "            function touch() {\r\n" +
        "                var now = Date.now();\r\n" +
        "                if (!idleMs || now - lastTouch < 5000) return;\r\n" +
        "                lastTouch = now;\r\n" +
        "                write('cp.activity', String(now));\r\n" +
        "                if (now - lastPing > 60000) ping();\r\n" +
        "            }\r\n" +
        "            function signOut() {\r\n" +
        "                if (leaving) return;\r\n" +
        "                leaving = true;\r\n" +
        "                write('cp.logout', 'idle:' + Date.now());\r\n" +
        "                var f = document.createElement('form'), i = document.createElement('input');\r\n" +
        "                f.method = 'post'; f.action = '/api/auth/logout';\r\n" +
        "                i.type = 'hidden'; i.name = 'reason'; i.value = 'idle';\r\n" +
        "                f.appendChild(i); document.body.appendChild(f); f.submit();\r\n" +
        "            }\r\n" +
        "            function tick() {\r\n" +
        "                var last = +read('cp.activity', '0') || Date.now();\r\n" +
        "                if (Date.now() - last >= idleMs) signOut();\r\n" +
        "            }\r\n" +
        "            window.cpSessionStart = function (minutes) {\r\n" +
        "                var first = !idleMs;\r\n" +
        "                idleMs = minutes * 60000;\r\n" +
        "                lastPing = Date.now();\r\n" +
        "                lastTouch = 0; touch();\r\n" +
        "                if (!first) return;\r\n" +
        "                ['mousedown', 'mousemove', 'keydown', 'wheel', 'touchstart', 'scroll'].forEach(function (ev) {\r\n" +
        "                    window.addEventListener(ev, touch, { passive: true, capture: true });\r\n" +
        "                });\r\n" +
        "                document.addEventListener('visibilitychange', function () { if (!document.hidden) { tick(); ping(); } });\r\n" +
        "                window.addEventListener('storage', function (e) {\r\n" +
        "                    if (e.key === 'cp.logout' && e.newValue) leave(loginUrl(e.newValue.split(':')[0]));\r\n" +
        "                });\r\n" +
        "                setInterval(tick, 15000);\r\n" +
        "            };\r\n" +
        "            window.cpSessionEnd = function () { write('cp.logout', 'manual:' + Date.now()); };\r\n" +
        "            window.cpGetState = function () {\r\n" +
        "                return {\r\n" +
        "                    theme: read('cp.theme', 'auto'),\r\n" +
        "                    accent: read('cp.accent', 'blue'),\r\n" +
        "                    motion: read('cp.motion', 'on')\r\n" +
        "                };\r\n" +
        "            };\r\n" +
        "            window.matchMedia('(prefers-color-scheme: dark)').addEventListener('change', function () {\r\n" +
        "                if (read('cp.theme', 'auto') === 'auto') apply();\r\n" +
        "            });\r\n" +
        "        })();\r\n" +
        "    </script>\r\n" +
        "    ";

    /// <summary>
    /// Sequence numbers must stay fixed literals, because the diff matches them across renders.
    /// AddStylesheet takes three numbers each time, which leaves the gaps 5–7, 9–11 and 13–15.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, HeadMarkup);
        AddStylesheet(builder, 5, "app.css");
        builder.AddMarkupContent(8, "\r\n    ");
        AddStylesheet(builder, 9, "quavotix.css");
        builder.AddMarkupContent(12, "\r\n    ");
        AddStylesheet(builder, 13, "QuavoTix.Web.styles.css");
        builder.AddMarkupContent(16, "\r\n    <link rel=\"icon\" type=\"image/png\" href=\"favicon.png\">\r\n    ");
        // The script comes before HeadOutlet and the body, so the theme attributes exist before
        // any page markup renders.
        builder.AddMarkupContent(17, EarlyPaintScript);
        builder.OpenComponent<HeadOutlet>(18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\r\n\r\n");
        builder.OpenElement(20, "body");
        // Only the router subtree runs interactively over the server circuit. The shell itself
        // stays static.
        builder.OpenComponent<Routes>(21);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        // blazor.web.js is loaded last, after the body content it attaches to.
        builder.AddMarkupContent(22, "\r\n    <script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();

        builder.CloseElement();
    }

    // Uses sequence numbers seq, seq + 1 and seq + 2.
    private static void AddStylesheet(RenderTreeBuilder builder, int seq, string file)
    {
        builder.OpenElement(seq, "link");
        builder.AddAttribute(seq + 1, "rel", "stylesheet");
        builder.AddAttribute(seq + 2, "href", file + "?v=" + AssetVersion);
        builder.CloseElement();
    }
}
