// Stand-in for the maker's TracingModuleAttribute (Obrotro.Diagnostics), which no package
// registry serves. It names a trace module and its provider GUID.
using System;

namespace Obrotro.Diagnostics
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = guid;
        }

        public string Name { get; }

        public string Guid { get; }
    }
}
