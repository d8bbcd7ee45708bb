// Stand-in for the maker's trace module base class (Obrotro.Diagnostics.TraceModule), which no
// package registry serves. A trace module only names a component; nothing is called on it.
namespace Obrotro.Diagnostics
{
    public class TraceModule
    {
    }
}
