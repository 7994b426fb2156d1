using System.Text.Json.Nodes;

namespace QuavoTix.Web.Services;

/// <summary>Idle timeout and maximum session length (<c>Session:IdleMinutes</c>, <c>Session:MaxHours</c>), read live.</summary>
public static class SessionTimeout
{
    public const int DefaultMinutes = 30, MinMinutes = 5, MaxMinutes = 720;
    public const int DefaultHours = 8, MinHours = 1, MaxHours = 24;

    public static int Minutes(IConfiguration cfg) =>
        int.TryParse(cfg["Session:IdleMinutes"], out var m) && IsValid(m) ? m : DefaultMinutes;

    public static int LifetimeHours(IConfiguration cfg) =>
        int.TryParse(cfg["Session:MaxHours"], out var h) && IsValidHours(h) ? h : DefaultHours;

    public static bool IsValid(int minutes) => minutes is >= MinMinutes and <= MaxMinutes;

    public static bool IsValidHours(int hours) => hours is >= MinHours and <= MaxHours;

    public static void WriteTo(JsonObject root, int idleMinutes, int maxHours)
    {
        if (root["Session"] is not JsonObject s) root["Session"] = s = new JsonObject();
        s["IdleMinutes"] = idleMinutes;
        s["MaxHours"] = maxHours;
    }
}
