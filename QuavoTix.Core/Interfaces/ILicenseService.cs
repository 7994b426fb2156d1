namespace QuavoTix.Core.Interfaces;

/// <summary>Feature gate for the offline license.
/// The default implementation lives in the Infrastructure layer (LicenseService).</summary>
public interface ILicenseService
{
    /// <summary>True when the current license grants the given feature(s) — or when no
    /// valid license file is present at all, in which case the app runs unrestricted
    /// (like macOS evaluation mode). Pass the bare feature name or a
    /// "Feature:legacy,advanced" list from <see cref="QuavoTix.Core.Entities.FeatureGates"/>;
    /// a list grants if any feature is licensed.</summary>
    bool Has(string feature);
}
