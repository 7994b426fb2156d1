using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavoTix.Web.Services;

/// <summary>Edits <c>appsettings.json</c> in the content root.</summary>
public static class AppSettingsFile
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Reads the file, lets <paramref name="edit"/> change it, writes it through a temporary file
    /// that replaces the original, and reloads the configuration before returning.
    /// </summary>
    public static async Task UpdateAsync(IWebHostEnvironment env, IConfiguration cfg, Action<JsonObject> edit)
    {
        var path = Path.Combine(env.ContentRootPath, "appsettings.json");
        await Gate.WaitAsync();
        try
        {
            var root = File.Exists(path) ? JsonNode.Parse(await File.ReadAllTextAsync(path))?.AsObject() ?? new JsonObject() : new JsonObject();
            edit(root);
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
            (cfg as IConfigurationRoot)?.Reload();
        }
        finally { Gate.Release(); }
    }

    /// <summary>The object at a colon-separated path, created along the way where missing.</summary>
    public static JsonObject Section(JsonObject root, string path)
    {
        var node = root;
        foreach (var part in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            if (node[part] is not JsonObject next) node[part] = next = new JsonObject();
            node = next;
        }
        return node;
    }
}
