/*
 * Maps the public properties of a derived class, each tagged with PolicySettingAttribute, to
 * registry values. Each value is looked up first under the policy key, then under a local defaults
 * key, then taken from the attribute's default. The constructor collects attributes and defaults
 * by reflection. Init then settles locking and caching, may preload every value into
 * ActualSettings, and may start a background thread that waits on registry change notifications.
 * Reads go through FindSettingWithResult, which can hold a group policy critical section for the
 * setting's phase. Changed names gather in a shared list and are reported together through
 * PropertyChangeCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
	/// <summary>
	/// Every read path consults Locking and Caching. Init is where their Automatic values are
	/// resolved and where the update listener is started.
	/// </summary>
	public abstract class PolicySettingsBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Attribute of each tagged property, keyed by property name; lookups by name in the read
        /// paths index this and throw KeyNotFoundException for an untagged name.
        /// </summary>
        private readonly Dictionary<string, PolicySettingAttribute> _attributes = new();
        /// <summary>
        /// Distinct phases of all tagged properties; decides which policy sections are locked and
        /// which Events keys the listener watches.
        /// </summary>
        private readonly HashSet<Phase> _phases = new();
        /// <summary>
        /// Names reported by ActualSettings since the last PropertyChangeCompleted; also the lock
        /// object that serializes collecting and reporting them.
        /// </summary>
        private readonly List<string> _changedProperties = new();
        /// <summary>
        /// Signals the update thread to stop; it is created on that thread and also serves there as
        /// the 30-second retry wait.
        /// </summary>
        private EventWaitHandle _exitHandle;
        private Thread _updateThread;
        private Guid _explicitSessionKey;

        /// <summary>
        /// Key under HKLM whose values are named by a session GUID in braces format and hold a
        /// 4-byte session id.
        /// </summary>
        private const string CtxSessionKey = @"Software\Obrotro\Ica\Session\CtxSessions";
        /// <summary>
        /// Prefix of the per-session key; ReadSessionKeyFromSessionId appends the session id and
        /// Connection.
        /// </summary>
        private const string CtxSessionParam = @"Software\Obrotro\Ica\Session\";
        /// <summary>
        /// Session id of the current process, fetched once on first use and shared by all
        /// instances.
        /// </summary>
        private static int? _currentSessionId;

        protected PolicySettingsBase()
        {
            // Both bags must exist before ReadDefaults fills DefaultSettings. ReadDefaults uses
            // GetType, so it finds properties of the derived class even from this base
            // constructor.
            ActualSettings = new PropertyBag(this);
            DefaultSettings = new PropertyBag(this);
            ReadDefaults();
        }

        /// <summary>
        /// When set, replaces the process's session id in every session or user path and turns off
        /// the user-based choices in Init.
        /// </summary>
        protected int? ExplicitSession { get; set; }

        protected Guid ExplicitSessionKey
        {
            get => _explicitSessionKey;
            // Resolves the GUID to a session id from the registry at once, so Guid.Empty or a
            // missing value throws here and not at read time.
            set
            {
                _explicitSessionKey = value;
                ExplicitSession = ConvertToSessionId(value);
            }
        }

        /// <summary>
        /// Automatic values of these two are replaced in Init.
        /// </summary>
        protected LockSetting Locking { get; set; }
        protected CacheSetting Caching { get; set; }

		/// <summary>
		/// Rereads only names already in ActualSettings, under one lock covering all phases. The
		/// machine pass skips User settings, and the user pass rereads every cached name, so with
		/// both phases present Machine and Session settings are read twice. Changes are then
		/// reported as one batch.
		/// </summary>
		public void RereadSettings()
		{
			if (Caching == CacheSetting.No)
			{
				return;
			}

			using var policyLock = (Locking == LockSetting.Yes) ? new PolicyLock(_phases.ToArray()) : null;
			if (_phases.Contains(Phase.Machine))
			{
				RereadSettings(true);
			}

			if (_phases.Contains(Phase.User))
			{
				RereadSettings(false);
			}
			OnSettingsChanged();
		}

		/// <summary>
		/// Handlers attach directly to ActualSettings, so they see each single change the bag
		/// raises, while PropertyChangeCompleted gives the batch.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { ActualSettings.PropertyChanged += value; }
			remove { ActualSettings.PropertyChanged -= value; }
		}

		public event EventHandler<PropertyChangeCompletedEventArgs> PropertyChangeCompleted;

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        protected void Init()
        {
            // A setting counts as user based only with no explicit session and a base path under
            // Software\Policies, which the attribute's default base path satisfies. For example,
            // the default base and no explicit session give Locking Yes and Caching Monitor; an
            // explicit session gives Locking No and Caching Preload.
            var isUserBased = ExplicitSession == null && _attributes.Values.Any(a => a.BasePath.StartsWith(@"Software\Policies", StringComparison.OrdinalIgnoreCase));
            if (Locking == LockSetting.Automatic)
            {
                Locking = isUserBased ? LockSetting.Yes : LockSetting.No;
            }
            if (Caching == CacheSetting.Automatic)
            {
                Caching = isUserBased && ExplicitSession == null ? CacheSetting.Monitor : CacheSetting.Preload;
            }
            // With Preload this reads every value, switches Caching to Yes and starts the
            // listener; with any other value the listener starts only if Caching is already Yes.
            PreloadSettings();

            if (Caching == CacheSetting.Yes)
            {
                // Collects names raised by the bag so OnSettingsChanged can report them as one
                // batch.
                // The list is locked, as a caller's reread may run beside the update thread's.
                PropertyChanged += (sender, args) => { lock (_changedProperties) _changedProperties.Add(args.PropertyName); };
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
	    protected T FindSetting<T>(string name)
        {
            return FindSettingWithResult<T>(name, out _);
        }

		[SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
		protected T FindSettingWithResultTemp<T>(string name, out PolicyResult policyResult)
		{
			if (Caching == CacheSetting.Yes && ActualSettings.ContainsKey(name))
			{
				policyResult = PolicyResult.Cache;
				return ActualSettings.Get<T>(name);
			}

			// Outside the try, so an unknown name throws KeyNotFoundException whatever
			// SuppressErrors says.
			var attr = _attributes[name];
			using var policyLock = (Locking == LockSetting.Yes) ? new PolicyLock(attr.Phase) : null;
			try
			{
				var actual = ReadFromRegistry<T>(name, attr, out policyResult);
				if (Caching == CacheSetting.Yes)
				{
					ActualSettings.Set(name, actual, false);
				}

				return actual;
			}
			catch (Exception e)
			{
				Tracer.Accessors.Error("GroupPolicy.Accessors: Error reading: {0} {1}", name, e.ToString());
				if (!attr.SuppressErrors)
				{
					throw;
				}

				policyResult = PolicyResult.Default;
				return DefaultSettings.Get<T>(name);
			}
		}

		[SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
		public T FindSettingWithResult<T>(string name, out PolicyResult policyResult)
		{
			var result = FindSettingWithResultTemp<T>(name, out policyResult);

			if (ExplicitSessionKey != Guid.Empty)
			{
				if (ExplicitSession != null)
				{
					var sessionKey = ReadSessionKeyFromSessionId(ExplicitSession.Value);
					if (sessionKey != ExplicitSessionKey)
					{
						throw new InvalidOperationException("The Session is no longer valid");
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Values from the attributes' Default, keyed by property name; also the fallback handed to
		/// every registry read.
		/// </summary>
		protected PropertyBag DefaultSettings { get; set; }
        protected PropertyBag ActualSettings { get; set; }

        /// <summary>
        /// Records the attribute and phase of each public instance property that carries exactly
        /// one PolicySettingAttribute. A bool property's default is stored as 1 or 0, so a Default
        /// of true is kept as int 1; the cast needs Default to hold a boxed bool.
        /// </summary>
        private void ReadDefaults()
        {
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
            {
                var attr = FindAttribute(p);
                if (attr == null)
                {
                    continue;
                }
                _attributes[p.Name] = attr;
                _phases.Add(attr.Phase);
				if (p.PropertyType != typeof(bool))
                {
                    DefaultSettings.Set(p.Name, attr.Default);
                }
                else
                {
                    DefaultSettings.Set(p.Name, (bool)attr.Default ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Zero or several attributes on one property both yield null, so that property is ignored.
        /// </summary>
        private static PolicySettingAttribute FindAttribute(PropertyInfo prop)
        {
            var attrs = prop.GetCustomAttributes(typeof(PolicySettingAttribute), false);
            return attrs.Length != 1 ? null : (PolicySettingAttribute)attrs[0];
        }

        /// <summary>
        /// The lock is taken only for Preload with locking on. The finally blocks call
        /// ListenForUpdates on every exit path and release the lock after that call whether or not
        /// it throws; if a read fails, Caching stays Preload and the listener does not run.
        /// </summary>
        private void PreloadSettings()
        {
            var policyLock = (Caching == CacheSetting.Preload) ? ((Locking == LockSetting.Yes) ? new PolicyLock(_phases.ToArray()) : null) : null;
            try
            {
                if (Caching != CacheSetting.Preload)
                {
                    return;
                }

                foreach (var name in _attributes.Keys)
                {
                    var attr = _attributes[name];
                    ActualSettings.Set(name, ReadFromRegistry<object>(name, attr, out _), false);
                }
                // From here reads are served from the bag and ListenForUpdates starts the thread.
                Caching = CacheSetting.Yes;
            }
            finally
            {
                try
                {
                    ListenForUpdates();
                }
                finally
                {
                    policyLock?.Dispose();
                }
            }
        }

        /// <summary>
        /// This function assumes the number of bytes of console session ID is at most 
        /// that of an integer
        /// </summary>
        /// <param name="sessionKey">Session key</param>
        /// <returns>Console session ID converted to integer</returns>
        private static int ConvertToSessionId(Guid sessionKey)
        {
            if (sessionKey == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(sessionKey));
            }

            var data = new byte[4];

            var rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, CtxSessionKey, 0, RegistryAccess.QueryValue | RegistryAccess.Wow6464Key, out var key);
            if (rc == Win32.AccessDenied)
            {
                throw new UnauthorizedAccessException();
            }

            if (key == null || key.IsInvalid)
            {
                throw new ArgumentException("Could not open key " + CtxSessionKey);
            }

            using (key)
            {
                uint arraySize = 4; // Need an integer
                rc = NativeMethods.RegQueryValueEx(key, sessionKey.ToString("B"), IntPtr.Zero, out var type, data, ref arraySize);
                switch (rc)
                {
                    case Win32.Success: break;
                    case Win32.FileNotFound: throw new ArgumentException("Could not find value " + sessionKey.ToString("B"), nameof(sessionKey));
                    case Win32.AccessDenied: throw new UnauthorizedAccessException();
                }

                var sessionId = BitConverter.ToInt32(data, 0);
                return sessionId;
            }
        }

        /// <summary>
        /// Opens Software\Obrotro\Ica\Session\&lt;id&gt;\Connection\ (for session 3,
        /// ...\Session\3\Connection\) and parses its CtxSessionKey string value as a GUID.
        /// </summary>
        private static Guid ReadSessionKeyFromSessionId(int sessionId)
        {
            var name = CtxSessionParam + sessionId.ToString(CultureInfo.InvariantCulture) + @"\Connection\";
            var rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, name, 0, RegistryAccess.QueryValue | RegistryAccess.Wow6464Key, out var key);
            if (rc == Win32.AccessDenied)
            {
                throw new UnauthorizedAccessException();
            }

            if (key == null || key.IsInvalid)
            {
                throw new ArgumentException("Could not open key " + CtxSessionParam, nameof(sessionId));
            }

            using (key)
            {
                Guid sessionKey = Guid.Empty;

                uint arraySize =  (uint)((sessionKey.ToString("B").Length * 2) + 2); // is actually a string, so it needs to count the second byte as the end of a string.
                // A braces GUID has 38 characters, so the buffer is 38 * 2 + 2 = 78 bytes.
                byte[] data = new byte[arraySize];
                rc = NativeMethods.RegQueryValueEx(key, "CtxSessionKey", IntPtr.Zero, out var type, data, ref arraySize);
                switch (rc)
                {
                    case Win32.Success: break;
                    case Win32.FileNotFound: throw new InvalidOperationException("Could not find value CtxSessionKey");
                    case Win32.AccessDenied: throw new UnauthorizedAccessException();
                }

                // Trailing nulls from the terminator and any unused buffer space are trimmed
                // before parsing; the Guid constructor throws FormatException on other text.
                sessionKey = new Guid(Encoding.Unicode.GetString(data).TrimEnd('\0'));

                return sessionKey;
            }
        }

        /// <summary>
        /// Iterates a snapshot of the cached names, so the names for the pass stay fixed while
        /// values are set. With machine true, User settings are skipped; with false, every cached
        /// name is reread.
        /// </summary>
        private void RereadSettings(bool machine)
        {
            var names = new string[ActualSettings.Keys.Count];
            ActualSettings.Keys.CopyTo(names, 0);
            foreach (var name in names)
            {
                var attr = _attributes[name];
                if (machine && attr.Phase == Phase.User)
                {
                    continue;
                }
                ActualSettings.Set(name, ReadFromRegistry<object>(name, attr, out _));
            }
        }

        /// <summary>
        /// Every read falls back to the value in DefaultSettings and uses the explicit session if
        /// one was set.
        /// </summary>
        private T ReadFromRegistry<T>(string name, PolicySettingAttribute attr, out PolicyResult policyResult)
        {
            return attr.ReadFromRegistry(DefaultSettings.Get<T>(name), SettingSessionId, out policyResult);
        }

        /// <summary>
        /// With ExplicitSession 5, paths use 5; with none, the process's session id is fetched once
        /// and cached.
        /// </summary>
        private int SettingSessionId => ExplicitSession ?? (_currentSessionId ??= Process.GetCurrentProcess().SessionId);

        /// <summary>
        /// Starts a background thread only when Caching is Yes. The thread opens the Events key of
        /// each watched phase and waits on one change event per key plus the exit handle. On a
        /// change it rereads that side, reports the batch and arms a fresh notification. List order
        /// matters: the machine event, when present, sits at index 0, and the exit handle comes
        /// last.
        /// </summary>
        private void ListenForUpdates()
        {
            if (Caching != CacheSetting.Yes)
            {
                return;
            }

            _updateThread = new Thread(() =>
            {
                RegistryHandle userKey = null;
                RegistryHandle machineKey = null;
                var handles = new List<EventWaitHandle>(2);
                // Created before the Events key waits, because WaitUntilEventsKeyExists sleeps on
                // it between retries and a signal on it ends those waits.
                _exitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

                if (_phases.Contains(Phase.Machine))
                {
                    machineKey = WaitUntilEventsKeyExists(Phase.Machine);
                    if (machineKey != null)
                    {
                        handles.Add(CreateNotificationEvent(machineKey));
                    }
                }

                if (_phases.Contains(Phase.User))
                {
                    userKey = WaitUntilEventsKeyExists(Phase.User);
                    if (userKey != null)
                    {
                        handles.Add(CreateNotificationEvent(userKey));
                    }
                }

                // Reached when the phases include neither Machine nor User, or when every wait for
                // an Events key ended through disposal or the exit signal.
                if (handles.Count == 0)
                {
                    Tracer.Accessors.Info("GroupPolicy.Accessors: Nothing to monitor, shutting down update thread");
                    return;
                }

                handles.Add(_exitHandle);

                try
                {
                    while (!_disposed)
                    {
                        var index = WaitHandle.WaitAny([.. handles]);
                        if (handles[index] == _exitHandle)
                        {
                            break;
                        }
                        // Index 0 is the machine event only when machineKey was opened; otherwise
                        // a change at index 0 belongs to the user key.
                        using var policyLock = (Locking == LockSetting.Yes) ? new PolicyLock((index == 0 && machineKey != null) ? Phase.Machine : Phase.User) : null;
                        var machine = (machineKey != null && index == 0);
                        // A machine change rereads Machine and Session settings; a user change
                        // rereads every cached name.
                        RereadSettings(machine);
                        OnSettingsChanged();

                        RegistryHandle key = machine ? machineKey : userKey;
                        if (key == null)
                        {
                            break;
                        }

                        // A closed or invalid handle cannot take a new notification, so the Events
                        // key is reopened, waiting as long as needed.
                        if (key.IsInvalid || key.IsClosed)
                        {
                            key = machine ? (machineKey = WaitUntilEventsKeyExists(Phase.Machine)) : (userKey = WaitUntilEventsKeyExists(Phase.User));
                        }

                        if (key == null)
                        {
                            break;
                        }

                        // Each registration signals once, so the used event is closed and replaced
                        // in the same slot, keeping index 0 tied to the machine key.
                        ReleaseNotificationEvent(handles[index]);
                        handles[index] = CreateNotificationEvent(key);
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including a COMException from a new registration, ends
                    // listening; cached values then stay as last read.
                    Tracer.Accessors.Error("GroupPolicy.Accessors: Failure on update thread, no longer listening for policy changes, {0}", e.ToString());
                }

                // The exit handle is closed here, which is why Dispose tolerates
                // ObjectDisposedException when setting it.
                handles.Remove(_exitHandle);
                _exitHandle.Close();
                foreach (var handle in handles)
                {
                    ReleaseNotificationEvent(handle);
                }
                userKey?.Dispose();
                machineKey?.Dispose();
            })
            {
                Name = "Policy Update Listener",
                IsBackground = true
            };
            _updateThread.Start();
        }

        /// <summary>
        /// Opens the phase's Events key under HKLM for change notification; in session 2 the user
        /// phase opens Software\Policies\Obrotro\2\Events. On failure it logs and retries every 30
        /// seconds, and it returns null once disposal is seen or the exit handle is set.
        /// </summary>
        private RegistryHandle WaitUntilEventsKeyExists(Phase phase)
        {
            var name = phase == Phase.Machine ? @"Software\Policies\Obrotro\Events" : @"Software\Policies\Obrotro\" + SettingSessionId.ToString() + @"\Events";
            while (!_disposed)
            {
                var rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, name, 0, RegistryAccess.Notify | RegistryAccess.Wow6464Key, out var key);
                if (rc == Win32.Success)
                {
                    return key;
                }
                Tracer.Accessors.Warning("GroupPolicy.Accessors: Failed to open Events key, return code {0}. Will retry ", rc);
                if (_exitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Registers an asynchronous watch for changes to the key's values only, not its subkeys,
        /// tied to a new auto-reset event. A failed registration is logged and thrown as a
        /// COMException carrying the return code.
        /// </summary>
        private static EventWaitHandle CreateNotificationEvent(RegistryHandle hKey)
        {
            var handle = new EventWaitHandle(false, EventResetMode.AutoReset);
            var result = NativeMethods.RegNotifyChangeKeyValue(hKey, false, NotifyFilter.ChangeLastSet, handle.SafeWaitHandle, true);
            if (result != Win32.Success)
            {
                Tracer.Accessors.Error("Failed to register for policy updates {0}", result);
                throw new COMException("Failed to register for policy updates", result);
            }
            return handle;
        }

        private static void ReleaseNotificationEvent(EventWaitHandle handle)
        {
            // Closing the handle will cancel any uncompleted notifications.
            handle.Close();
        }

        /// <summary>
        /// Copies the collected names into the event arguments and clears them under the list lock,
        /// so a name added by a concurrent reread lands in this batch or the next. Handlers run
        /// while the lock is held, and nothing is raised when no names are pending.
        /// </summary>
        private void OnSettingsChanged()
        {
            lock (_changedProperties)
            {
                if (_changedProperties.Count == 0)
                {
                    return;
                }
                PropertyChangeCompleted?.Invoke(this, new PropertyChangeCompletedEventArgs
                {
                    PropertiesChanged = new List<string>(_changedProperties)
                });
                _changedProperties.Clear();
            }
        }
        #region IDisposable

        /// <summary>
        /// The update thread's loop and the Events key waits read this as a stop signal.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Only the first call acts. With disposing true it wakes the update thread and waits for
        /// it to finish releasing its handles; from the finalizer it only marks the instance
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (disposing)
            {
                try
                {
                    _exitHandle?.Set();
                }
                catch (ObjectDisposedException)
                {
                    // The update thread has already ended and closed the handle.
                }
                _updateThread?.Join();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PolicySettingsBase()
        {
            Dispose(false);
        }
        #endregion

        #region Support Classes 

        /// <summary>
        /// Holds the group policy critical sections for the given phases for its lifetime: the user
        /// section is entered before the machine section and left in the opposite order. Session or
        /// None alone enter no section, and the handle of a phase not requested stays zero.
        /// </summary>
        internal class PolicyLock : IDisposable
        {
            private readonly nint _userHandle = IntPtr.Zero;
            private readonly nint _machineHandle = IntPtr.Zero;
			public PolicyLock(params Phase[] phases)
            {
                Tracer.Accessors.Entry(Accessibility.Public, nameof(PolicySettingsBase), nameof(PolicyLock));

                if (phases.Any(p => p.Equals(Phase.User)))
                {
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.User, acquring lock");
					_userHandle = NativeMethods.EnterCriticalPolicySection(false);
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.User, got lock");
                    // A zero handle means failure; the last Win32 error goes into the thrown
                    // COMException.
                    if (_userHandle == IntPtr.Zero)
                    {
                        Tracer.Accessors.Error("Failed to acquire user policy lock", Marshal.GetLastWin32Error());
                        throw new COMException("Failed to acquire user policy lock", Marshal.GetLastWin32Error());
                    }
                }

                if (phases.Any(p => p.Equals(Phase.Machine)))
                {
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.Machine, acquring lock");
					_machineHandle = NativeMethods.EnterCriticalPolicySection(true);
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.Machine, got lock");
                    if (_machineHandle == IntPtr.Zero)
                    {
                        Tracer.Accessors.Error("Failed to acquire machine policy lock", Marshal.GetLastWin32Error());
                        throw new COMException("Failed to acquire machine policy lock", Marshal.GetLastWin32Error());
                    }
                }

                Tracer.Accessors.Exit(Accessibility.Public, nameof(PolicySettingsBase), nameof(PolicyLock));
            }

            /// <summary>
            /// Leaves each section that was entered; a failed leave is logged, not thrown, so
            /// disposal always runs to its end.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                Tracer.Accessors.Entry(Accessibility.Public, nameof(PolicySettingsBase), nameof(Dispose));

                if (_machineHandle != IntPtr.Zero)
                {
                    if (!NativeMethods.LeaveCriticalPolicySection(_machineHandle))
                    {
                        Tracer.Accessors.Error("GroupPolicy.Accessors: LeaveCriticalPolicySection failed: " + Marshal.GetLastWin32Error().ToString());
                    }
                }
                if (_userHandle != IntPtr.Zero)
                {
                    if (!NativeMethods.LeaveCriticalPolicySection(_userHandle))
                    {
                        Tracer.Accessors.Error("GroupPolicy.Accessors: LeaveCriticalPolicySection failed: " + Marshal.GetLastWin32Error().ToString());
                    }
                }

                Tracer.Accessors.Exit(Accessibility.Public, nameof(PolicySettingsBase), nameof(Dispose));
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~PolicyLock()
            {
                Dispose(false);
            }
        }

		/// <summary>
		/// Machine paths use the base path alone; Session and User paths insert the session id.
		/// None has no path and makes FullPath throw.
		/// </summary>
		protected internal enum Phase
        {
            None,
            Machine,
            Session,
            User
        };

        /// <summary>
        /// Phase and BasePath choose the key, Path is the subkey below it, Value names the registry
        /// value, and Default is the fallback.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        protected internal sealed class PolicySettingAttribute : System.Attribute
        {
            /// <summary>
            /// Session id of the current process, used by the FullPath overload that takes no
            /// argument.
            /// </summary>
            private static readonly int _currentSessionId = Process.GetCurrentProcess().SessionId;
            private string _path;
            private string _value;
            /// <summary>
            /// This default base lies under Software\Policies, which is what Init checks to count a
            /// setting as user based.
            /// </summary>
            private string _basePath = @"Software\Policies\Obrotro\";

            public Phase Phase { get; set; }

            /// <summary>
            /// Null becomes the empty string, so the key is the base path itself; more than 255
            /// characters throws.
            /// </summary>
            public string Path
            {
                get => _path;
                set
                {
                    if (value == null)
                    {
                        value = string.Empty;
                    }
                    if (value.Length > 255)
                    {
                        throw new ArgumentException("Maximum length for a registry key is 255 characters");
                    }
                    _path = value;
                }
            }

            /// <summary>
            /// Null or empty throws, as does more than 16383 characters.
            /// </summary>
            public string Value
            {
                get => _value;
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentNullException(nameof(value));
                    }
                    if (value.Length > 16383)
                    {
                        throw new ArgumentException("Maximum length for a registry value is 16k characters");
                    }
                    _value = value;
                }
            }

            public bool SuppressErrors { get; set; } = true;

            /// <summary>
            /// When true, a missing policy key or value goes straight to the default without trying
            /// the local defaults key.
            /// </summary>
            public bool SuppressLocalDefault { get; set; }

            public object Default { get; set; }

            /// <summary>
            /// Kept with a trailing backslash, so Software\Policies\X becomes Software\Policies\X\
            /// and joins Path directly.
            /// </summary>
            public string BasePath
            {
                get => _basePath;
                set
                {
                    _basePath = value;
                    if (!_basePath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase))
                    {
                        _basePath += @"\";
                    }
                }
            }

            /// <summary>
            /// Looks first under the policy path for the session, then under the local defaults
            /// key, then falls back to defaultValue; policyResult reports EnabledGpo, Local or
            /// Default to match. The value is read in two calls: the first, with no buffer, gets
            /// its type and size, and the second fills a buffer of that size.
            /// </summary>
            internal T ReadFromRegistry<T>(T defaultValue, int sessionId, out PolicyResult policyResult)
            {
                Tracer.Accessors.Entry(Accessibility.Public, nameof(PolicySettingAttribute), nameof(ReadFromRegistry));

                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: defaultValue = {0}, SessionID= {1}", defaultValue, sessionId);
                policyResult = PolicyResult.EnabledGpo;

                RegistryHandle key = OpenKey(FullPath(sessionId));
                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: key = {0}, SuppressLocalDefault", key, SuppressLocalDefault);
                if (key == null && !SuppressLocalDefault)
                {
                    policyResult = PolicyResult.Local;
                    key = OpenKey(LocalDefaultPath);
                }

                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: key = {0}", key);
                if (key == null)
                {
                    policyResult = PolicyResult.Default;
                    Tracer.Accessors.Exit(Accessibility.Public, nameof(PolicySettingAttribute), nameof(ReadFromRegistry) + ", key == null");
                    return defaultValue;
                }

                using (key)
                {
                    uint arraySize = 0;

                    CheckResult(NativeMethods.RegQueryValueEx(key, Value, IntPtr.Zero, out var type, null, ref arraySize));

                    Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: type = {0}", type);

                    // An Unknown type leaves the default in force.
                    if (type == RegistryValueKind.Unknown)
                    {
                        policyResult = PolicyResult.Default;
                        Tracer.Accessors.Exit(Accessibility.Public, nameof(PolicySettingAttribute), nameof(ReadFromRegistry) + ", type == Unknown");
                        return defaultValue;
                    }

                    var data = new byte[arraySize];
                    CheckResult(NativeMethods.RegQueryValueEx(key, Value, IntPtr.Zero, out type, data, ref arraySize));

                    Tracer.Accessors.Exit(Accessibility.Public, nameof(PolicySettingAttribute), nameof(ReadFromRegistry));
                    // The cast to T needs the converted type to match, for example int for a DWORD
                    // value.
                    return (T)Convert(type, data);
                }
            }

            /// <summary>
            /// Returns an open key only when it exists and holds the value named by Value; a
            /// missing key or value gives null, with the key closed in the second case. Access
            /// denied throws through CheckResult.
            /// </summary>
            private RegistryHandle OpenKey(string path)
            {
                CheckResult(NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, RegistryAccess.QueryValue | RegistryAccess.Wow6464Key, out var key));
                if (key == null || key.IsInvalid)
                {
                    return null;
                }
                uint arraySize = 0;
                var rc = NativeMethods.RegQueryValueEx(key, Value, IntPtr.Zero, out _, null, ref arraySize);
                CheckResult(rc);
                if (rc == Win32.FileNotFound)
                {
                    key.Close();
                    key.Dispose();
                    return null;
                }
                return key;
            }

            internal string FullPath()
            {
                return FullPath(_currentSessionId);
            }

            internal string FullPath(int sessionId)
            {
                // For example, Session phase, session 2 and Path "X" under the default base give
                // Software\Policies\Obrotro\2\Connection\X.
                return Phase switch
                {
                    Phase.Machine => BasePath + Path,
                    Phase.Session => BasePath + sessionId + @"\Connection\" + Path,
                    Phase.User => BasePath + sessionId + @"\User\" + Path,
                    _ => throw new InvalidOperationException(),
                };
            }

            /// <summary>
            /// Depends on Path only, not on phase or session.
            /// </summary>
            internal string LocalDefaultPath => @"Software\Obrotro\GroupPolicy\Defaults\" + Path;

            /// <summary>
            /// String kinds are decoded as UTF-16 with trailing nulls trimmed. A multi-string drops
            /// its last 4 bytes, the two UTF-16 nulls ending the last string and the list: a\0b\0\0
            /// is 10 bytes, leaving a\0b, which splits into a and b. Other kinds come back as raw
            /// bytes.
            /// </summary>
            private static object Convert(RegistryValueKind type, byte[] data)
            {
                return type switch
                {
                    RegistryValueKind.String => Encoding.Unicode.GetString(data).TrimEnd('\0'),
                    RegistryValueKind.ExpandString => Encoding.Unicode.GetString(data).TrimEnd('\0'),
                    RegistryValueKind.DWord => BitConverter.ToInt32(data, 0),
                    RegistryValueKind.QWord => BitConverter.ToInt64(data, 0),
                    RegistryValueKind.MultiString => Encoding.Unicode.GetString(data, 0, data.Length - 4).Split('\0'),
                    _ => data,
                };
            }

            // RegQueryValueEx has a couple success return codes, and it's ok if there's value wasn't found.
            private static void CheckResult(int result)
            {
                // Every other code, success included, passes without an exception; OpenKey tests
                // FileNotFound itself after this call.
                switch (result)
                {
                    case Win32.FileNotFound:
                        // The input error code means the registry key or value was not found. This is part
                        // of normal control flow. Ok to proceed.
                        break;
                    case Win32.AccessDenied:
                        // The code that is running has insufficient permissions to open the given reg key
                        throw new UnauthorizedAccessException();
                }
            }
        }
        #endregion
    }
}
