namespace QuavoTix.Core.Services;

/// <summary>
/// The "renew at ⅔ of lifetime" rule shared by the monitor and the renewal
/// engine — one answer to "is it time?" everywhere in the product.
/// </summary>
public static class RenewalPolicy
{
    /// <summary>Days-before-expiry at which we should renew (a third of the lifetime).</summary>
    public static int RenewalThresholdDays(DateTime notBefore, DateTime notAfter)
    {
        var days = (notAfter - notBefore).TotalDays;
        // A third of the lifetime, rounded up and at least 1; 90 days gives 30 and 398 days gives
        // 133. Zero or negative lifetimes yield 1.
        return days <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(days / 3));
    }

    /// <summary>Days-before-expiry at which to raise an advance notice: the third of
    /// the lifetime, capped at 30 days (the long-standing warning convention).</summary>
    public static int NotifyThresholdDays(DateTime notBefore, DateTime notAfter)
        => Math.Min(30, RenewalThresholdDays(notBefore, notAfter));

    public static bool ShouldRenew(DateTime notBefore, DateTime notAfter, DateTime? utcNow = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        var daysLeft = (notAfter - now).TotalDays;
        // An already expired certificate, with negative days left, is never due for renewal here.
        return daysLeft >= 0 && daysLeft <= RenewalThresholdDays(notBefore, notAfter);
    }
}
