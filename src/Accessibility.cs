/*
 * Ties each accessibility level to a Severity, which the tracer casts back when logging method
 * entry and exit.
 */
namespace Obrotro.GroupPolicy.Accessors
{
    internal enum Accessibility
    {
        Public = Severity.Informational,
        ProtectedInternal = Severity.InformationalDetailed,
        Internal = Severity.Notable,
        Protected = Severity.NotableDetailed,
        Private = Severity.Insignificant,
    }
}
