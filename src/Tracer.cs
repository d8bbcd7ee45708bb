/*
 * Provides one shared tracer for the accessors module. It forwards error, warning and info
 * messages to a trace helper, each with a default severity unless one is given. Entry and exit
 * calls turn an Accessibility value into a Severity and build a line from the indent, the thread,
 * the class and method names, and optional formatted arguments. Indent depth and a reused builder
 * are kept per thread.
 */
using System;
using Obrotro.Diagnostics;

namespace Obrotro.GroupPolicy.Accessors
{
    internal sealed class Tracer
    {
        private static Tracer _accessors = null;

        private readonly CdfTraceHelper _traceHelper;

        public static Tracer Accessors
        {
            get
            {
                // The first call creates the tracer for AccessorsTraceModule, and later calls
                // return that same instance.
                if (_accessors == null)
                {
                    _accessors = new Tracer(typeof(AccessorsTraceModule));
                }

                return _accessors;
            }
        }

        private Tracer(Type traceModuleType)
        {
            _traceHelper = new CdfTraceHelper(traceModuleType);
        }

        public void Assert(bool condition, string format, params object[] args)
        {
            TraceHelper.Assert(condition, format, args);
        }

        public void Error(string format, params object[] args)
        {
            // Errors without an explicit severity are logged as Critical, the lowest numeric
            // level.
            TraceHelper.Log(Trace.Category.Error, Severity.Critical, format, args);
        }

        public void Error(Severity severity, string format, params object[] args)
        {
            TraceHelper.Log(Trace.Category.Error, severity, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            // Warnings default to Significant.
            TraceHelper.Log(Trace.Category.Warning, Severity.Significant, format, args);
        }

        public void Warning(Severity severity, string format, params object[] args)
        {
            TraceHelper.Log(Trace.Category.Warning, severity, format, args);
        }

        public void Info(string format, params object[] args)
        {
            // Info messages default to Informational.
            TraceHelper.Log(Trace.Category.Info, Severity.Informational, format, args);
        }

        public void Info(Severity severity, string format, params object[] args)
        {
            TraceHelper.Log(Trace.Category.Info, severity, format, args);
        }

        public void Entry (Accessibility type, string className, string methodName)
        {
            // The cast works because Accessibility members are defined from Severity values, so
            // Public traces at Informational and Private at Insignificant.
            TraceHelper.LogEntryExit(true, (Severity)type, className, methodName);
        }

        public void Entry(Accessibility type, string className, string methodName, string format, params object[] args)
        {
            TraceHelper.LogEntryExit(true, (Severity)type, className, methodName, format, args);
        }

        public void Exit(Accessibility type, string className, string methodName)
        {
            TraceHelper.LogEntryExit(false, (Severity)type, className, methodName);
        }

        public void Exit(Accessibility type, string className, string methodName, string format, params object[] args)
        {
            TraceHelper.LogEntryExit(false, (Severity)type, className, methodName, format, args);
        }

        private CdfTraceHelper TraceHelper
        {
            get { return _traceHelper; }
        }

        private class CdfTraceHelper : Trace
        {
            #region Fields

            /// <summary>
            /// ThreadStatic gives each thread its own builder and indent level; the builder starts
            /// null on every thread and is created on first use.
            /// </summary>
            [ThreadStatic]
            private static System.Text.StringBuilder _stringBuilder;
            [ThreadStatic]
            private static int _indentLevel;
            private const int IndentSize = 2;

            #endregion

            #region Constructors

            public CdfTraceHelper(Type traceModuleType) : base(traceModuleType)
            {
            }

            #endregion

            #region Methods

            public void Log(Category category, Severity severity, string format, params object[] args)
            {
                // Checking IsEnabled first skips all formatting for filtered messages.
                if (!IsEnabled(category, severity))
                {
                    return;
                }

                RecordTrace(category, severity, format, args);
            }

            public void LogEntryExit(bool entry, Severity severity, string className, string methodName)
            {
                // Passes an empty format, so the line ends with empty parentheses.
                this.LogEntryExit(entry, severity, className, methodName, string.Empty, Array.Empty<object>());
            }

            public void LogEntryExit(bool entry, Severity severity, string className, string methodName, string format, params object[] args)
            {
                if (!IsEnabled(Category.Push, severity))
                {
                    return;
                }

                // Optimize by avoiding per invocation of StringBuilder constructor and finalizer;
                // each thread keeps its own builder, as the tracer is shared.
                _stringBuilder ??= new System.Text.StringBuilder(128);
                // Clearing the length reuses the buffer left by this thread's previous trace.
                _stringBuilder.Length = 0;

                // Indent must run before anything else is appended, because it both supplies the
                // current spacing and moves the nesting level.
                _stringBuilder.Append(Indent(entry));
                _stringBuilder.Append('(');
                if (!string.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                {
                    _stringBuilder.Append(System.Threading.Thread.CurrentThread.Name);
                }
                else
                {
                    // Unnamed threads are identified by their managed thread id instead.
                    _stringBuilder.Append(System.Threading.Thread.CurrentThread.ManagedThreadId);
                }
                _stringBuilder.Append(") ");
                _stringBuilder.Append(className);
                _stringBuilder.Append('.');
                _stringBuilder.Append(methodName);
                _stringBuilder.Append('(');
                // With no format, only the empty argument parentheses are written.
                if (!string.IsNullOrEmpty(format))
                {
                    _stringBuilder.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
                }
                _stringBuilder.Append(')');

                // Entry and exit lines are recorded under the Push category, the same one checked
                // above.
                RecordTrace(Category.Push, severity, _stringBuilder.ToString());
            }

            /// <summary>
            /// Returns spaces for the level before updating it. From level 0, an entry yields no
            /// spaces and sets level 1; a nested entry yields 2 spaces and level 2; its exit yields
            /// 4 spaces and level 1; the outer exit yields 2 spaces and level 0.
            /// </summary>
            private static string Indent(bool indent)
            {
                var stringBuilder = new System.Text.StringBuilder(_indentLevel * IndentSize);
                stringBuilder.Append(' ', _indentLevel * IndentSize);

                // Safeguard: unbalanced entries and exits must not drive the indent level below zero.
                _indentLevel += (indent ? 1 : -1);
                if (_indentLevel < 0)
                {
                    _indentLevel = 0;
                }
                return stringBuilder.ToString();
            }

            #endregion
        }
    }

    /// <summary>
    /// Names the trace module and its identifier for the tracing framework, and RunInstaller(true)
    /// marks the class for installer tooling.
    /// </summary>
    [Diagnostics.TracingModuleAttribute("MX_GroupPolicy_Accessors", "11EC8668-9519-45B8-9EB4-DB5C2CD1596F")]
    [System.ComponentModel.RunInstaller(true)]
    public class AccessorsTraceModule : Diagnostics.TraceModule
    {
    }
}
