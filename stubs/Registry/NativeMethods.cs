// Stand-in for the Windows registry (advapi32) and the policy critical sections (userenv), which
// these Linux machines lack. The build compiles it in place of src/NativeMethods.cs off Windows.
// It keeps one process-wide registry tree in memory, rooted at HKEY_LOCAL_MACHINE, with the same
// members, return codes and handle rules the library relies on; it checks no access rights.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.GroupPolicy.Accessors
{
    internal static class NativeMethods
    {
        private const int InvalidHandle = 6;
        private const int MoreData = 234;

        private sealed class Key
        {
            public readonly Dictionary<string, Key> SubKeys = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, (RegistryValueKind Type, byte[] Data)> Values = new(StringComparer.OrdinalIgnoreCase);
            public readonly List<SafeWaitHandle> Notifications = new();
        }

        private sealed class KeyHandle : RegistryHandle
        {
            public KeyHandle(IntPtr value)
            {
                SetHandle(value);
            }
        }

        private static readonly object Sync = new();
        private static readonly Key Root = new();
        private static readonly Dictionary<IntPtr, Key> Handles = new();
        private static long _nextHandle;

        /// <summary>
        /// Index 0 is the user section and index 1 the machine section; a section handle is its
        /// index plus one.
        /// </summary>
        private static readonly object[] Sections = { new(), new() };

        private static Key Resolve(RegistryHandle hKey)
        {
            var value = hKey.DangerousGetHandle();
            // Only HKEY_LOCAL_MACHINE is a root here: any other predefined key, such as
            // HKEY_CURRENT_USER, resolves to null and gets the invalid-handle code, whereas
            // Windows opens it.
            if (value == RegistryHandle.LocalMachine.DangerousGetHandle())
            {
                return Root;
            }
            return Handles.TryGetValue(value, out var key) ? key : null;
        }

        private static string[] Split(string subKey)
        {
            return (subKey ?? string.Empty).Split('\\', StringSplitOptions.RemoveEmptyEntries);
        }

        private static RegistryHandle Open(Key key)
        {
            var value = new IntPtr(++_nextHandle);
            Handles[value] = key;
            return new KeyHandle(value);
        }

        private static void Notify(Key key)
        {
            foreach (var handle in key.Notifications)
            {
                if (handle.IsClosed)
                {
                    continue;
                }
                try
                {
                    new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = handle }.Set();
                }
                catch (ObjectDisposedException)
                {
                    // Closed while being signalled: dropped like any closed event.
                }
            }
            key.Notifications.Clear();
        }

        internal static int RegOpenKeyEx(RegistryHandle hKey, string lpSubKey, int ulOptions, RegistryAccess samDesired, out RegistryHandle phkResult)
        {
            phkResult = new RegistryHandle();
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                foreach (var part in Split(lpSubKey))
                {
                    if (!key.SubKeys.TryGetValue(part, out key))
                    {
                        return Win32.FileNotFound;
                    }
                }
                phkResult = Open(key);
                return Win32.Success;
            }
        }

        internal static int RegCreateKeyEx(RegistryHandle hKey, string lpSubKey, int reserved, string lpClass, int dwOptions, RegistryAccess samDesired, IntPtr lpSecurityAttributes, out RegistryHandle phkResult, out int lpdwDisposition)
        {
            phkResult = new RegistryHandle();
            lpdwDisposition = 0;
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                lpdwDisposition = 2;
                foreach (var part in Split(lpSubKey))
                {
                    if (!key.SubKeys.TryGetValue(part, out var sub))
                    {
                        key.SubKeys[part] = sub = new Key();
                        lpdwDisposition = 1;
                    }
                    key = sub;
                }
                phkResult = Open(key);
                return Win32.Success;
            }
        }

        internal static int RegCloseKey(IntPtr hKey)
        {
            lock (Sync)
            {
                return Handles.Remove(hKey) ? Win32.Success : InvalidHandle;
            }
        }

        internal static int RegQueryValueEx(RegistryHandle hKey, string lpValueName, IntPtr lpReserved, out RegistryValueKind lpType, byte[] lpData, ref uint lpcbData)
        {
            lpType = RegistryValueKind.Unknown;
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                if (!key.Values.TryGetValue(lpValueName ?? string.Empty, out var value))
                {
                    return Win32.FileNotFound;
                }
                lpType = value.Type;
                var size = lpcbData;
                lpcbData = (uint)value.Data.Length;
                if (lpData == null)
                {
                    return Win32.Success;
                }
                if (size < value.Data.Length)
                {
                    return MoreData;
                }
                value.Data.CopyTo(lpData, 0);
                return Win32.Success;
            }
        }

        internal static int RegSetValueEx(RegistryHandle hKey, string lpValueName, int reserved, RegistryValueKind dwType, byte[] lpData, int cbData)
        {
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                key.Values[lpValueName ?? string.Empty] = (dwType, lpData.Take(cbData).ToArray());
                Notify(key);
                return Win32.Success;
            }
        }

        internal static int RegDeleteValue(RegistryHandle hKey, string lpValueName)
        {
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                if (!key.Values.Remove(lpValueName ?? string.Empty))
                {
                    return Win32.FileNotFound;
                }
                Notify(key);
                return Win32.Success;
            }
        }

        internal static int RegDeleteKeyEx(RegistryHandle hKey, string lpSubKey, RegistryAccess samDesired, int reserved)
        {
            // samDesired is ignored because this tree has a single view; on 64-bit Windows it
            // picks the 32-bit or 64-bit view to delete from.
            return RegDeleteKey(hKey, lpSubKey);
        }

        /// <summary>
        /// Deletes a key that has no sub-keys. The hive's own top keys (direct children of the
        /// root) are refused, as Windows refuses them.
        /// </summary>
        internal static int RegDeleteKey(RegistryHandle hKey, string lpSubKey)
        {
            lock (Sync)
            {
                var parent = Resolve(hKey);
                if (parent == null)
                {
                    return InvalidHandle;
                }
                var parts = Split(lpSubKey);
                if (parts.Length == 0)
                {
                    return Win32.AccessDenied;
                }
                Key key = parent;
                foreach (var part in parts)
                {
                    parent = key;
                    if (!parent.SubKeys.TryGetValue(part, out key))
                    {
                        return Win32.FileNotFound;
                    }
                }
                if (parent == Root || key.SubKeys.Count != 0)
                {
                    return Win32.AccessDenied;
                }
                parent.SubKeys.Remove(parts[^1]);
                return Win32.Success;
            }
        }

        internal static int RegQueryInfoKey(RegistryHandle hKey, out StringBuilder lpClass, ref uint lpcchClass, IntPtr lpReserved,
                                            out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues,
                                            out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen, out uint lpcbSecurityDescriptor, IntPtr lpftLastWriteTime)
        {
            lpClass = null;
            // Only the sub-key and value counts are filled in; the class name, the maximum name
            // and data lengths and the security descriptor size stay zero, whereas Windows reports
            // them.
            lpcbMaxSubKeyLen = lpcbMaxClassLen = lpcbMaxValueNameLen = lpcbMaxValueLen = lpcbSecurityDescriptor = 0;
            lpcSubKeys = lpcValues = 0;
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                lpcSubKeys = (uint)key.SubKeys.Count;
                lpcValues = (uint)key.Values.Count;
                return Win32.Success;
            }
        }

        /// <summary>
        /// Registers a one-shot notification: the next value set or deleted on this key signals
        /// the event once.
        /// </summary>
        internal static int RegNotifyChangeKeyValue(RegistryHandle hKey, bool bWatchSubtree, NotifyFilter dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous)
        {
            lock (Sync)
            {
                var key = Resolve(hKey);
                if (key == null)
                {
                    return InvalidHandle;
                }
                // bWatchSubtree, dwNotifyFilter and fAsynchronous are ignored here, so only a
                // value set or deleted on this very key signals. Windows, given the matching
                // filter or subtree flag, also signals for new or deleted sub-keys, for changes
                // below the key and for security changes.
                key.Notifications.Add(hEvent);
                return Win32.Success;
            }
        }

        /// <summary>
        /// Waits for the machine or user section; the thread that holds it may enter again.
        /// </summary>
        internal static IntPtr EnterCriticalPolicySection(bool bMachine)
        {
            var index = bMachine ? 1 : 0;
            Monitor.Enter(Sections[index]);
            return new IntPtr(index + 1);
        }

        internal static bool LeaveCriticalPolicySection(IntPtr hSection)
        {
            var index = (long)hSection - 1;
            if (index < 0 || index >= Sections.Length || !Monitor.IsEntered(Sections[index]))
            {
                return false;
            }
            Monitor.Exit(Sections[index]);
            return true;
        }
    }
}
