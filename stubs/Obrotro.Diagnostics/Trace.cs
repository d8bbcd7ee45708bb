// Stand-in for the maker's trace facility (Obrotro.Diagnostics.Trace), which no package registry
// serves. It keeps only what Tracer calls and writes each line to System.Diagnostics.Trace.
using System;
using System.Globalization;
using System.Linq;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Diagnostics
{
    internal class Trace
    {
        internal enum Category
        {
            Error,
            Warning,
            Info,
            Push
        }

        /// <summary>
        /// Every module writes to the same System.Diagnostics.Trace, so the module type is not kept.
        /// </summary>
        public Trace(Type traceModuleType)
        {
        }

        /// <summary>
        /// A category is enabled while a listener other than the default one is attached.
        /// </summary>
        public bool IsEnabled(Category category, Severity severity)
        {
            return System.Diagnostics.Trace.Listeners.Cast<System.Diagnostics.TraceListener>().Any(l => l is not System.Diagnostics.DefaultTraceListener);
        }

        public void RecordTrace(Category category, Severity severity, string format, params object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
            System.Diagnostics.Trace.WriteLine(message, category.ToString());
        }

        public void Assert(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                RecordTrace(Category.Error, Severity.Critical, "Assertion failed: " + format, args);
            }
        }
    }
}
