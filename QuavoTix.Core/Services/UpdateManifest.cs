/*
 * Describes an update release. ParsedVersion parses Version on each access and throws if the text
 * is malformed.
 */
namespace QuavoTix.Core.Services;

/// <summary>The auto-update manifest.</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256, long Size,
    DateOnly Published, string NotesTr, string NotesEn)
{
    public System.Version ParsedVersion => System.Version.Parse(Version);
}
