/*
 * Permission level of an AppUser; new users default to Viewer.
 */
namespace QuavoTix.Core.Enums;

public enum AppRole
{
    Admin,
    Operator,
    Viewer
}
