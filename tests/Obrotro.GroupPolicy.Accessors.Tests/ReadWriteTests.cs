/*
 * Tests reading policy settings through PolicySettingsBase and writing them through PolicyWriter
 * against the in-memory registry. The tests cover the round trip of each value type with an
 * EnabledGpo result, and the fallback from a missing value to the local default and then to the
 * attribute default. A failed conversion gives the default and an error trace unless errors are
 * not suppressed. They also cover whole trace lines under two threads, case-insensitive name
 * matching and the keys CleanRegistry deletes. WriteValue and KeyExists call the registry
 * functions directly, and CacheSessionTests uses them too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Xunit;

// The tests share the stand-in's one registry and the process-wide trace listeners.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.GroupPolicy.Accessors.Tests
{
    public class ReadWriteTests
    {
        /// <summary>
        /// Count, CountText and StrictCount all read the one Count value, with different types,
        /// defaults and error handling, so one write can be read in several ways.
        /// </summary>
        public sealed class ReadSettings : PolicySettingsBase
        {
            public ReadSettings()
            {
                Init();
            }

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Read", Value = "Name")]
            public string Name => FindSetting<string>(nameof(Name));

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Read", Value = "Count", Default = 7)]
            public int Count => FindSetting<int>(nameof(Count));

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Read", Value = "Count")]
            public string CountText => FindSetting<string>(nameof(CountText));

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Read", Value = "Count", Default = 3, SuppressErrors = false)]
            public int StrictCount => FindSetting<int>(nameof(StrictCount));

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Read", Value = "Enabled", Default = true)]
            public bool Enabled => FindSetting<int>(nameof(Enabled)) != 0;

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Read", Value = "Servers")]
            public string[] Servers => FindSetting<string[]>(nameof(Servers));

            // CleanRegistry keeps its local default, so it has a key of its own.
            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\NoLocal", Value = "NoLocal", Default = 2, SuppressLocalDefault = true)]
            public int NoLocal => FindSetting<int>(nameof(NoLocal));

            [PolicySetting(Phase = Phase.Session, Path = @"Tests\Read", Value = "SessionName")]
            public string SessionName => FindSetting<string>(nameof(SessionName));

            [PolicySetting(Phase = Phase.User, Path = @"Tests\Read", Value = "UserCount", Default = 1)]
            public int UserCount => FindSetting<int>(nameof(UserCount));

            /// <summary>
            /// Has no PolicySetting attribute, so the writer must refuse it.
            /// </summary>
            public int Unmarked { get; set; }
        }

        public ReadWriteTests()
        {
            // Each test starts from a registry cleaned of this type's policy values and local
            // defaults and of the keys they leave empty.
            PolicyWriter.CleanRegistry<ReadSettings>();
        }

        private static (T, PolicyResult) Read<T>(PolicySettingsBase settings, string name)
        {
            var value = settings.FindSettingWithResult<T>(name, out var result);
            return (value, result);
        }

        internal static bool KeyExists(string path)
        {
            var rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, RegistryAccess.QueryValue, out var key);
            // The handle is disposed whether or not the open worked; only the return code decides
            // existence.
            key.Dispose();
            return rc == Win32.Success;
        }

        /// <summary>
        /// Writes a value as the policy engine or the session host would.
        /// </summary>
        internal static void WriteValue(string path, string name, RegistryValueKind kind, byte[] data)
        {
            Assert.Equal(Win32.Success, NativeMethods.RegCreateKeyEx(RegistryHandle.LocalMachine, path, 0, null, 0, RegistryAccess.SetValue, IntPtr.Zero, out var key, out _));
            using (key)
            {
                Assert.Equal(Win32.Success, NativeMethods.RegSetValueEx(key, name, 0, kind, data, data.Length));
            }
        }

        [Fact]
        public void ValuesWrittenToThePolicyPathReadBackAsEnabledGpo()
        {
            using var settings = new ReadSettings();
            // Name and Servers have no Default, so their default is null.
            PolicyWriter.SetSetting(settings, nameof(ReadSettings.Name), "alpha");
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.Count), 42);
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.Enabled), false);
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.Servers), new[] { "a", "b" });
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.SessionName), "session");
            // User-phase values are written for a session id; this process's own id is passed so
            // the settings object reads the value back.
            PolicyWriter.SetSetting(typeof(ReadSettings), Process.GetCurrentProcess().SessionId, nameof(ReadSettings.UserCount), 9);

            Assert.Equal(("alpha", PolicyResult.EnabledGpo), Read<string>(settings, nameof(ReadSettings.Name)));
            // A REG_SZ value is stored with its terminating null, as native readers expect.
            NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, @"Software\Policies\Obrotro\Tests\Read", 0, RegistryAccess.QueryValue, out var key);
            var data = new byte[64];
            var size = (uint)data.Length;
            using (key)
            {
                Assert.Equal(Win32.Success, NativeMethods.RegQueryValueEx(key, "Name", IntPtr.Zero, out _, data, ref size));
            }
            // RegQueryValueEx sets size to the stored length: "alpha" plus its null is six UTF-16
            // characters, 12 bytes.
            Assert.Equal(Encoding.Unicode.GetBytes("alpha\0"), data[..(int)size]);
            Assert.Equal((42, PolicyResult.EnabledGpo), Read<int>(settings, nameof(ReadSettings.Count)));
            // Enabled, written as false, is stored as the number 0.
            Assert.Equal((0, PolicyResult.EnabledGpo), Read<int>(settings, nameof(ReadSettings.Enabled)));
            Assert.False(settings.Enabled);
            Assert.Equal(new[] { "a", "b" }, settings.Servers);
            Assert.Equal(("session", PolicyResult.EnabledGpo), Read<string>(settings, nameof(ReadSettings.SessionName)));
            Assert.Equal((9, PolicyResult.EnabledGpo), Read<int>(settings, nameof(ReadSettings.UserCount)));
        }

        [Fact]
        public void MissingValuesFallBackToTheLocalDefaultThenTheAttributeDefault()
        {
            using var settings = new ReadSettings();
            PolicyWriter.SetSettingLocalDefault<ReadSettings>(nameof(ReadSettings.Count), 11);
            PolicyWriter.SetSettingLocalDefault(typeof(ReadSettings), nameof(ReadSettings.NoLocal), 5);

            // Count has no policy value, so the local default 11 wins over the attribute default
            // 7.
            Assert.Equal((11, PolicyResult.Local), Read<int>(settings, nameof(ReadSettings.Count)));
            // UserCount has neither a policy value nor a local default, so the attribute default 1
            // comes back.
            Assert.Equal((1, PolicyResult.Default), Read<int>(settings, nameof(ReadSettings.UserCount)));
            Assert.True(settings.Enabled);
            // SuppressLocalDefault skips the local default that was written.
            Assert.Equal((2, PolicyResult.Default), Read<int>(settings, nameof(ReadSettings.NoLocal)));
        }

        [Fact]
        public void AFailedReadGivesTheTracedDefaultUnlessErrorsAreNotSuppressed()
        {
            using var settings = new ReadSettings();
            // Writing through CountText stores text in the Count value, which an int read cannot
            // convert.
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.CountText), "not a number");
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Tracing is on only while a listener other than the default one is attached, so this
            // listener also turns it on.
            Trace.Listeners.Add(listener);
            try
            {
                // The failed conversion is not thrown: the read gives Count's attribute default 7.
                Assert.Equal((7, PolicyResult.Default), Read<int>(settings, nameof(ReadSettings.Count)));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Each traced line starts with its category and then the message; the failure names
            // the property and the exception type.
            Assert.Contains("Error: GroupPolicy.Accessors: Error reading: Count System.InvalidCastException", log.ToString());
            // A read of ReadSettings, which sets no Locking, still traces getting the lock for its
            // machine phase.
            Assert.Contains("Info: PolicySettingsBase::PolicyLock Phase.Machine, got lock", log.ToString());
            // StrictCount reads the same text with SuppressErrors off, so the InvalidCastException
            // reaches the caller.
            Assert.Throws<InvalidCastException>(() => settings.FindSettingWithResult<int>(nameof(ReadSettings.StrictCount), out _));
        }

        [Fact]
        public void EntryAndExitLinesTracedFromTwoThreadsStayWhole()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            // Two threads each trace 2000 entry and exit pairs, 8000 lines in all.
            var threads = Enumerable.Range(0, 2).Select(_ => new Thread(() =>
            {
                for (var i = 0; i < 2000; i++)
                {
                    Tracer.Accessors.Entry(Accessibility.Public, "Cls", "Method", "{0}", i);
                    Tracer.Accessors.Exit(Accessibility.Public, "Cls", "Method", "{0}", i);
                }
            })).ToList();
            try
            {
                threads.ForEach(thread => thread.Start());
                threads.ForEach(thread => thread.Join());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            var lines = log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(8000, lines.Length);
            // Each line must be one whole Push record: an optional two-space indent, a number in
            // parentheses, then Cls.Method with the loop counter. Interleaved writes would break
            // this shape or the count.
            Assert.All(lines, line => Assert.Matches(@"^Push: ( {2})?\(\d+\) Cls\.Method\(\d+\)$", line));
        }

        [Fact]
        public void WritesMatchNamesIgnoringCaseAndRefuseUnknownOrUnmarkedProperties()
        {
            using var settings = new ReadSettings();
            // "cOUNT" reaches Count, because names are matched ignoring case.
            PolicyWriter.SetSetting<ReadSettings>("cOUNT", 12);
            Assert.Equal((12, PolicyResult.EnabledGpo), Read<int>(settings, nameof(ReadSettings.Count)));

            // A name with no property and a property with no PolicySetting are both refused, by
            // SetSetting and SetSettingLocalDefault alike.
            Assert.Throws<ArgumentException>(() => PolicyWriter.SetSetting<ReadSettings>("Missing", 1));
            Assert.Throws<ArgumentException>(() => PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.Unmarked), 1));
            Assert.Throws<ArgumentException>(() => PolicyWriter.SetSettingLocalDefault<ReadSettings>("Missing", 1));
            Assert.Throws<ArgumentException>(() => PolicyWriter.SetSettingLocalDefault<ReadSettings>(nameof(ReadSettings.Unmarked), 1));
        }

        [Fact]
        public void CleanRegistryDeletesTheValuesAndTheKeysLeftEmpty()
        {
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.Name), "alpha");
            PolicyWriter.SetSetting<ReadSettings>(nameof(ReadSettings.SessionName), "session");
            PolicyWriter.SetSettingLocalDefault<ReadSettings>(nameof(ReadSettings.Count), 11);
            // A value outside this type's settings sits on the parent key Tests, so that key must
            // survive the cleanup.
            WriteValue(@"Software\Policies\Obrotro\Tests", "Keep", RegistryValueKind.DWord, new byte[4]);

            PolicyWriter.CleanRegistry<ReadSettings>();

            using var settings = new ReadSettings();
            // Name comes back null with a Default result; Count's local default 11 is gone,
            // leaving 7.
            Assert.Equal((null, PolicyResult.Default), Read<string>(settings, nameof(ReadSettings.Name)));
            Assert.Equal((7, PolicyResult.Default), Read<int>(settings, nameof(ReadSettings.Count)));
            // The Read key is deleted once empty, while its parent Tests is kept because it still
            // holds Keep.
            Assert.False(KeyExists(@"Software\Policies\Obrotro\Tests\Read"));
            Assert.True(KeyExists(@"Software\Policies\Obrotro\Tests"));
            // Neither the Connection key under this process's session id nor the key under
            // Software\Obrotro\GroupPolicy\Defaults for Tests\Read may remain after the cleanup.
            Assert.False(KeyExists(@"Software\Policies\Obrotro\" + Process.GetCurrentProcess().SessionId + @"\Connection"));
            Assert.False(KeyExists(@"Software\Obrotro\GroupPolicy\Defaults\Tests\Read"));
        }
    }
}
