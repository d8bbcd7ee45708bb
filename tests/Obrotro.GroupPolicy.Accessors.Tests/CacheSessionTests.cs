/*
 * Exercises the caching, locking and session features of PolicySettingsBase against the in-memory
 * registry. Preloaded settings must keep serving cached values until a reread, which raises one
 * PropertyChanged per changed property and one PropertyChangeCompleted for the batch. A background
 * listener must reread after a value is written on the machine or user Events key, and a locked
 * read must wait while another thread holds the machine policy section. Explicit session keys are
 * accepted only while they match the host's key. xUnit builds a new instance per test, so the
 * constructor cleans up before each one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Xunit;

namespace Obrotro.GroupPolicy.Accessors.Tests
{
    public class CacheSessionTests
    {
        /// <summary>
        /// Caching must be chosen before Init. The class mixes machine and user settings under one
        /// path, so the listener test can signal both Events keys.
        /// </summary>
        public sealed class CachedSettings : PolicySettingsBase
        {
            public CachedSettings()
            {
                Caching = CacheSetting.Preload;
                Init();
            }

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Cache", Value = "Name")]
            public string Name => FindSetting<string>(nameof(Name));

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Cache", Value = "Count", Default = 1)]
            public int Count => FindSetting<int>(nameof(Count));

            [PolicySetting(Phase = Phase.User, Path = @"Tests\Cache", Value = "Theme", Default = "light")]
            public string Theme => FindSetting<string>(nameof(Theme));
        }

        public sealed class LockedSettings : PolicySettingsBase
        {
            public LockedSettings()
            {
                // With locking on, a read of this machine setting waits for the machine policy
                // section, as the lock test below checks.
                Locking = LockSetting.Yes;
                Init();
            }

            [PolicySetting(Phase = Phase.Machine, Path = @"Tests\Lock", Value = "Name", Default = "old")]
            public string Name => FindSetting<string>(nameof(Name));
        }

        public sealed class SessionSettings : PolicySettingsBase
        {
            public SessionSettings(Guid sessionKey)
            {
                ExplicitSessionKey = sessionKey;
                Init();
            }

            [PolicySetting(Phase = Phase.Session, Path = @"Tests\Session", Value = "Name")]
            public string Name => FindSetting<string>(nameof(Name));
        }

        private const string MachineEvents = @"Software\Policies\Obrotro\Events";
        /// <summary>
        /// Holds this process's session id, the same id the user-phase write in ReadWriteTests
        /// passes.
        /// </summary>
        private static readonly string UserEvents = @"Software\Policies\Obrotro\" + Process.GetCurrentProcess().SessionId + @"\Events";

        public CacheSessionTests()
        {
            PolicyWriter.CleanRegistry<CachedSettings>();
            PolicyWriter.CleanRegistry<LockedSettings>();
        }

        [Fact]
        public void PreloadedSettingsComeFromTheCacheUntilReread()
        {
            PolicyWriter.SetSetting<CachedSettings>(nameof(CachedSettings.Name), "first");
            using var settings = new CachedSettings();
            var changed = new List<string>();
            var completed = new List<IEnumerable<string>>();
            settings.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);
            settings.PropertyChangeCompleted += (sender, args) => completed.Add(args.PropertiesChanged);

            PolicyWriter.SetSetting<CachedSettings>(nameof(CachedSettings.Name), "second");
            PolicyWriter.SetSetting<CachedSettings>(nameof(CachedSettings.Count), 2);
            // The writes made after construction are not seen: the preloaded value comes back with
            // a Cache result.
            Assert.Equal("first", settings.FindSettingWithResult<string>(nameof(CachedSettings.Name), out var result));
            Assert.Equal(PolicyResult.Cache, result);

            settings.RereadSettings();
            // The order of the change names is not fixed, so both lists are sorted before
            // comparing.
            Assert.Equal(new[] { "Count", "Name" }, changed.OrderBy(name => name));
            Assert.Equal(new[] { "Count", "Name" }, Assert.Single(completed).OrderBy(name => name));
            Assert.Equal(("second", 2), (settings.Name, settings.Count));

            // A second reread through PolicyWriter finds nothing new, so neither event is raised
            // again.
            PolicyWriter.RereadSettings(settings);
            Assert.Equal(2, changed.Count);
            Assert.Single(completed);
        }

        [Fact]
        public void AChangeSignalledOnAnEventsKeyIsRereadByTheListener()
        {
            // Both Events keys are created before the settings object, so they already exist
            // whenever its listener goes to watch them.
            ReadWriteTests.WriteValue(MachineEvents, "Changed", RegistryValueKind.DWord, new byte[4]);
            ReadWriteTests.WriteValue(UserEvents, "Changed", RegistryValueKind.DWord, new byte[4]);
            var settings = new CachedSettings();
            var completed = new BlockingCollection<IEnumerable<string>>();
            settings.PropertyChangeCompleted += (sender, args) => completed.Add(args.PropertiesChanged);

            PolicyWriter.SetSetting<CachedSettings>(nameof(CachedSettings.Count), 5);
            // Only Count changed, so the completed batch names it alone; the reread value is then
            // served from the cache.
            Assert.Equal(new[] { "Count" }, SignalUntilCompleted(MachineEvents, completed));
            Assert.Equal(5, settings.FindSettingWithResult<int>(nameof(CachedSettings.Count), out var result));
            Assert.Equal(PolicyResult.Cache, result);

            PolicyWriter.SetSetting<CachedSettings>(nameof(CachedSettings.Theme), "dark");
            // Theme is a user setting, so its change is signalled on the user Events key.
            Assert.Equal(new[] { "Theme" }, SignalUntilCompleted(UserEvents, completed));
            Assert.Equal("dark", settings.Theme);

            // Dispose runs on its own thread with a ten-second join, so a listener that never ends
            // fails the test instead of hanging it.
            var dispose = new Thread(settings.Dispose);
            dispose.Start();
            Assert.True(dispose.Join(TimeSpan.FromSeconds(10)), "the listener did not end");
        }

        /// <summary>
        /// The listener registers for notifications on its own thread, so the engine's signal is
        /// repeated until the reread arrives.
        /// </summary>
        private static IEnumerable<string> SignalUntilCompleted(string eventsKey, BlockingCollection<IEnumerable<string>> completed)
        {
            for (var i = 0; i < 50; i++)
            {
                ReadWriteTests.WriteValue(eventsKey, "Changed", RegistryValueKind.DWord, BitConverter.GetBytes(i));
                // Each try writes different data (0, 1, 2 and so on) and waits 200 ms, so 50 tries
                // give up after about ten seconds.
                if (completed.TryTake(out var names, TimeSpan.FromMilliseconds(200)))
                {
                    return names;
                }
            }
            throw new TimeoutException("no PropertyChangeCompleted after a change on " + eventsKey);
        }

        [Fact]
        public void ALockedReadWaitsForTheEngineToLeaveThePolicySection()
        {
            using var settings = new LockedSettings();
            var held = new ManualResetEventSlim();
            var write = new ManualResetEventSlim();
            var engine = new Thread(() =>
            {
                var section = NativeMethods.EnterCriticalPolicySection(true);
                held.Set();
                // The engine thread keeps the section until the test has started the read and seen
                // it block.
                write.Wait();
                PolicyWriter.SetSetting<LockedSettings>(nameof(LockedSettings.Name), "new");
                NativeMethods.LeaveCriticalPolicySection(section);
            });
            engine.Start();
            held.Wait();

            string name = null;
            var read = new Thread(() => name = settings.Name);
            read.Start();
            // 300 ms without the read finishing shows it is waiting on the section the engine
            // holds.
            Assert.False(read.Join(TimeSpan.FromMilliseconds(300)), "the read did not wait for the policy section");
            write.Set();
            Assert.True(read.Join(TimeSpan.FromSeconds(10)));
            // The read gets the value written while the section was held, since it could only go
            // on after the engine left.
            Assert.Equal("new", name);
            engine.Join();
        }

        [Fact]
        public void AnExplicitSessionReadsItsOwnSettingsWhileItsKeyStillMatches()
        {
            const int sessionId = 4242;
            var sessionKey = Guid.NewGuid();
            PolicyWriter.WriteSessionKey(sessionKey, sessionId);
            // The host's key for the session matches the one registered, so construction and the
            // first read succeed.
            WriteHostSessionKey(sessionId, sessionKey);
            PolicyWriter.SetSetting(typeof(SessionSettings), sessionId, nameof(SessionSettings.Name), "remote");

            using var settings = new SessionSettings(sessionKey);
            Assert.Equal("remote", settings.Name);

            WriteHostSessionKey(sessionId, Guid.NewGuid());
            // Once the host's key no longer matches, a read throws InvalidOperationException
            // instead of returning a value.
            Assert.Throws<InvalidOperationException>(() => settings.FindSettingWithResult<string>(nameof(SessionSettings.Name), out _));

            PolicyWriter.DeleteSessionKey(sessionKey);
            // After deletion the key can no longer construct settings, and an empty Guid is
            // refused as if null.
            Assert.Throws<ArgumentException>(() => new SessionSettings(sessionKey));
            Assert.Throws<ArgumentNullException>(() => new SessionSettings(Guid.Empty));
        }

        private static void WriteHostSessionKey(int sessionId, Guid sessionKey)
        {
            // The key is written as REG_SZ: UTF-16 text in the braced "B" form with a terminating
            // null.
            ReadWriteTests.WriteValue(@"Software\Obrotro\Ica\Session\" + sessionId + @"\Connection", "CtxSessionKey", RegistryValueKind.String,
                                      Encoding.Unicode.GetBytes(sessionKey.ToString("B") + "\0"));
        }
    }
}
