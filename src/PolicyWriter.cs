using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Provides low-level write functionality to Obrotro policies.
    /// </summary>
    public static class PolicyWriter
    {
        /// <summary>
        /// Value names under this key are session GUIDs in braces; each value holds the session id
        /// as a DWORD.
        /// </summary>
        private const string CtxSessionKey = @"Software\Obrotro\Ica\Session\CtxSessions";
        /// <summary>
        /// Read once, when the type is first used. Every overload without an explicit sessionId
        /// writes to this process's session.
        /// </summary>
        private static readonly int CurrentSessionId = Process.GetCurrentProcess().SessionId;

        /// <summary>
        /// Sets a setting in the machine registry.
        /// </summary>
        /// <param name="policySettings">The policy settings instance.</param>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        public static void SetSetting(PolicySettingsBase policySettings, string name, object value)
        {
            SetSetting(policySettings.GetType(), name, value);
        }

        /// <summary>
        /// Sets a setting in the machine registry.
        /// This version only relies on the type of the policy settings.
        /// </summary>
        /// <typeparam name="T">The policy settings type.</typeparam>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        public static void SetSetting<T>(string name, object value) where T : PolicySettingsBase
        {
            SetSetting(typeof(T), name, value);
        }

        /// <summary>
        /// Sets a setting in the machine registry.
        /// This version only relies on the type of the policy settings.
        /// </summary>
        /// <param name="policySettings">The policy settings type.</param>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        /// <exception cref="System.ArgumentNullException">If the supplied Type is NULL.</exception>
        /// <exception cref="System.ArgumentException">If the supplied Type implements a private setting.</exception>
        public static void SetSetting(Type policySettings, string name, object value)
        {
            SetSetting(policySettings, CurrentSessionId, name, value);
        }
        
        /// <summary>
        /// Sets a setting in the machine registry.
        /// This version only relies on the type of the policy settings, and uses the supplied sessionId.
        /// </summary>
        /// <param name="policySettings">The policy settings type.</param>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        /// <param name="sessionId">Explicit sessionId user.</param>
        /// <exception cref="System.ArgumentNullException">If the supplied Type is NULL.</exception>
        /// <exception cref="System.ArgumentException">If the supplied Type implements a private setting.</exception>
        public static void SetSetting(Type policySettings, int sessionId, string name, object value)
        {
            // GetInfo throws ArgumentException when no public property matches the name, ignoring
            // case.
            PropertyInfo prop = GetInfo(policySettings, name);
            if (prop?.DeclaringType == null)
            {
                // Presumably this policy does not exist. That's OK.
                return;
            }

            // A property without [PolicySetting] has no registry location and is rejected here.
            PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
            if (attr == null)
            {
                throw new ArgumentException("Could not find [PolicySetting] on: " + prop.DeclaringType.Name + "." + prop.Name, nameof(name));
            }

            // The per-session path from FullPath(sessionId) is the target here.
            // SetSettingLocalDefault writes to LocalDefaultPath instead.
            WriteToRegistry(prop, attr.FullPath(sessionId), attr.Value, value);
        }

        /// <summary>
        /// Sets the local cached value for a setting in the machine registry.
        /// </summary>
        /// <param name="policySettings">The policy settings instance.</param>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        public static void SetSettingLocalDefault(PolicySettingsBase policySettings, string name, object value)
        {
            SetSettingLocalDefault(policySettings.GetType(), name, value);
        }

        /// <summary>
        /// Sets the local cached value for a setting in the machine registry.
        /// </summary>
        /// <typeparam name="T">The policy settings type.</typeparam>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        public static void SetSettingLocalDefault<T>(string name, object value) where T : PolicySettingsBase
        {
            SetSettingLocalDefault(typeof(T), name, value);
        }

        /// <summary>
        /// Sets the local cached value for a setting in the machine registry.
        /// </summary>
        /// <param name="policySettings">The policy settings type.</param>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to write.</param>
        /// <exception cref="System.ArgumentNullException">If the supplied Type is NULL.</exception>
        /// <exception cref="System.ArgumentException">If the supplied Type implements a private setting.</exception>
        public static void SetSettingLocalDefault(Type policySettings, string name, object value)
        {
            PropertyInfo prop = GetInfo(policySettings, name);
            if (prop == null)
            {
                // Presumably this policy does not exist. That's OK.
                return;
            }
            PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
            if (attr == null)
            {
                Tracer.Accessors.Error("Could not find [PolicySetting] on: {0}", prop.Name);
                throw new ArgumentException("Could not find [PolicySetting] on: " + prop.Name, nameof(name));
            }

            // SuppressLocalDefault is not checked here; CleanRegistry is the only place that
            // honours it.
            WriteToRegistry(prop, attr.LocalDefaultPath, attr.Value, value);
        }
        
        /// <summary>
        /// Deletes all values of the policy settings object from the machine registry.
        /// </summary>
        /// <param name="policySettings">The policy settings instance.</param>
        public static void CleanRegistry(PolicySettingsBase policySettings)
        {
            CleanRegistry(policySettings.GetType());
        }

        /// <summary>
        /// Deletes all values of the policy settings object from the machine registry.
        /// </summary>
        /// <typeparam name="T">The policy settings type.</typeparam>
        public static void CleanRegistry<T>() where T : PolicySettingsBase
        {
            CleanRegistry(typeof(T));
        }

        /// <summary>
        /// Deletes all values of the policy settings object from the machine registry.
        /// </summary>
        /// <param name="policySettings">The policy settings type.</param>
        /// <exception cref="System.ArgumentNullException">If the supplied Type is NULL.</exception>
        public static void CleanRegistry(Type policySettings)
        {
            CleanRegistry(policySettings, CurrentSessionId);
        }

        /// <summary>
        /// Deletes all values of the policy settings object from the machine registry.
        /// </summary>
        /// <param name="policySettings">The policy settings type.</param>
        /// <param name="sessionId">Explicit sessionId for user</param>
        public static void CleanRegistry(Type policySettings, int sessionId)
        {
            // Only public instance properties that carry [PolicySetting] are cleared. Other
            // properties are skipped silently.
            PropertyInfo[] props = policySettings.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            foreach (PropertyInfo prop in props)
            {
                PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
                if (attr != null)
                {
                    // The value is deleted from the session path first, then from the local
                    // default path unless SuppressLocalDefault is set.
                    DeleteValueAndEmptyKeys(attr.Value, attr.FullPath(sessionId));
                    if (!attr.SuppressLocalDefault)
                    {
                        DeleteValueAndEmptyKeys(attr.Value, attr.LocalDefaultPath);
                    }
                }
            }
        }
        
        /// <summary>
        /// Deletes one value, then deletes each key that became empty, walking up toward the root.
        /// For example, with path A\B\C, if C has no values or subkeys left it is deleted from A\B.
        /// Then A\B is checked the same way. Any failed open or delete stops the walk without an
        /// error; only a failed RegQueryInfoKey throws.
        /// </summary>
        private static void DeleteValueAndEmptyKeys(string valueName, string path)
        {
            int rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey | RegistryAccess.Wow6464Key, out var key);
            // A missing key means there is nothing to delete.
            if (rc != Win32.Success) return;
            try
            {
                rc = NativeMethods.RegDeleteValue(key, valueName);
                // If the value could not be deleted, the key is left as it is.
                if (rc != Win32.Success) return;

                while (!HasChildren(key))
                {
                    // The child handle is released before its parent is opened. The child key is
                    // then deleted through the parent handle.
                    key.Close();
                    key.Dispose();

                    string[] keyNames = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                    // Drops the last path component, so A\B\C becomes A\B.
                    path = String.Join(@"\", keyNames, 0, keyNames.Length - 1);
                    rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey | RegistryAccess.Wow6464Key, out key);
                    if (rc != Win32.Success) return;

                    try
                    {
                        rc = NativeMethods.RegDeleteKeyEx(key, keyNames.Last(), RegistryAccess.Wow6464Key, 0);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        // Fallback where the RegDeleteKeyEx export is absent. RegDeleteKey takes
                        // no view flag.
                        rc = NativeMethods.RegDeleteKey(key, keyNames.Last());
                    }
                    if (rc != Win32.Success) return;
                }
            }
            finally
            {
                // key may hold a handle from a failed open inside the loop, hence the IsInvalid
                // check before closing.
                if (!key.IsInvalid && !key.IsClosed)
                    key.Close();
                key.Dispose();
            }
        }

        /// <summary>
        /// A key counts as non-empty if it holds any subkey or any value.
        /// </summary>
        private static bool HasChildren(RegistryHandle key)
        {
            uint classNameLength = 0;
            int rc = NativeMethods.RegQueryInfoKey(key, out StringBuilder _, ref classNameLength, IntPtr.Zero, out uint subKeyCount, out uint _, out uint _, out uint valueCount, out uint _, out uint _, out uint _, IntPtr.Zero);
            if (rc != Win32.Success)
            {
                throw new IOException("RegQueryInfoKey error: " + rc);
            }

            // Zero subkeys and zero values allows the caller to delete the key.
            return subKeyCount != 0 || valueCount != 0;
        }

        /// <summary>
        /// This will get the policy to re-read settings the next time a value is requested.
        /// </summary>
        public static void RereadSettings(PolicySettingsBase policySettings)
        {
            policySettings.RereadSettings();
        }

        /// <summary>
        /// Writes the session key to HKLM\Software\Obrotro\Ica\Session\CtxSessions
        /// </summary>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session Id.</param>
        public static void WriteSessionKey(Guid sessionKey, int sessionId)
        {
            // Guid.Empty is rejected as if it were null, so no all-zero value name is ever
            // written.
            if (sessionKey == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(sessionKey));
            }

            // Creating the key also opens it if it already exists. The plain open below is a
            // second attempt that uses only SetValue access.
            int rc = NativeMethods.RegCreateKeyEx(RegistryHandle.LocalMachine, CtxSessionKey, 0, null, 0, 
                                                  RegistryAccess.SetValue | RegistryAccess.Wow6464Key,
                                                  IntPtr.Zero, out RegistryHandle key, out var _);
            if (rc != Win32.Success || key.IsInvalid)
            {
                rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, CtxSessionKey, 0, 
                                                RegistryAccess.SetValue | RegistryAccess.Wow6464Key, 
                                                out key);
                if (rc != Win32.Success || key.IsInvalid)
                {
                    throw new IOException($"RegOpenKeyEx error: {rc}, sessionId = {sessionId}");
                }
            }

            using (key)
            {
                // The four bytes of the int are stored as a DWORD; for example, session 3 becomes
                // 03 00 00 00.
                var sessionData = BitConverter.GetBytes(sessionId);
                // The "B" format gives the braced form {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
                // DeleteSessionKey must use the same format.
                rc = NativeMethods.RegSetValueEx(key, sessionKey.ToString("B"), 0, RegistryValueKind.DWord, sessionData, sessionData.Length);
                if (rc != Win32.Success)
                {
                    throw new IOException("RegSetValueEx error: " + rc);
                }
            }
        }

        /// <summary>
        /// Deletes the session key from HKLM\Software\Obrotro\Ica\Session\CtxSessions
        /// </summary>
        /// <param name="sessionKey">Session key.</param>
        public static void DeleteSessionKey(Guid sessionKey)
        {
            if (sessionKey == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(sessionKey));
            }

            // An AccessDenied return becomes UnauthorizedAccessException. Any other failure is caught by
            // the invalid-handle check below.
            if (NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, CtxSessionKey, 0, 
                                           RegistryAccess.SetValue | RegistryAccess.Wow6464Key, 
                                           out RegistryHandle key) == Win32.AccessDenied)
            {
                throw new UnauthorizedAccessException();
            }

            if (key == null || key.IsInvalid)
            {
                throw new ArgumentException("Could not open key " + CtxSessionKey, nameof(sessionKey));
            }

            using (key)
            {
                // The result is ignored, so deleting a value that is not present does not throw.
                NativeMethods.RegDeleteValue(key, sessionKey.ToString("B"));
            }
        }

        /// <summary>
        /// Exact-case lookup first. If that fails, a case-insensitive scan over public instance
        /// properties. Throws instead of returning null.
        /// </summary>
        private static PropertyInfo GetInfo(Type policySettings, string name)
        {
            // First try to get a case-sensitive copy.
            PropertyInfo info = policySettings.GetProperty(name);
            if (info != null) return info;

            // Then try to find a case-insensitive name.
            PropertyInfo[] props = policySettings.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
            foreach (PropertyInfo prop in props)
            {
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return prop;
                }
            }

            throw new ArgumentException("Could not find property: " + policySettings.Name + "." + name, nameof(name));
        }

        /// <summary>
        /// Attributes are not inherited from overridden properties, and only the first attribute
        /// found is used. Returns null when there is none.
        /// </summary>
        private static PolicySettingsBase.PolicySettingAttribute GetAttribute(PropertyInfo prop)
        {
            object[] attrs = prop.GetCustomAttributes(typeof(PolicySettingsBase.PolicySettingAttribute), false);
            if (attrs.Length == 0) return null;
            return (PolicySettingsBase.PolicySettingAttribute) attrs[0];
        }
        
        /// <summary>
        /// Opens or creates keyPath under the machine hive and writes valueName. The registry type
        /// follows the property type. The value must be non-null and must unbox to that type, or an
        /// exception is thrown after the key already exists.
        /// </summary>
        private static void WriteToRegistry(PropertyInfo prop, string keyPath, string valueName, object value)
        {
            // Wow6464Key selects the 64-bit registry view, so 32-bit and 64-bit callers reach the
            // same key.
            int rc = NativeMethods.RegCreateKeyEx(RegistryHandle.LocalMachine, keyPath, 0, null, 0,
                                                  RegistryAccess.SetValue | RegistryAccess.Wow6464Key,
                                                  IntPtr.Zero, out RegistryHandle key, out var _);
            if (rc != Win32.Success || key.IsInvalid)
            {
                rc = NativeMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, keyPath, 0,
                                                RegistryAccess.SetValue | RegistryAccess.Wow6464Key, 
                                                out key);
                if (rc != Win32.Success || key.IsInvalid)
                {
                    throw new IOException($"RegOpenKeyEx error: {rc}, keyPath = {keyPath}, valueName = {valueName}, value = {value}");
                }
            }

            using (key)
            {
                RegistryValueKind dataType;
                byte[] data;
                if (prop.PropertyType == typeof(string))
                {
                    dataType = RegistryValueKind.String;
                    data = Encoding.Unicode.GetBytes((string) value + "\0");
                }
                else if (typeof(System.Collections.Generic.IEnumerable<string>).IsAssignableFrom(prop.PropertyType))
                {
                    // Multiple NULL characters indicate end of multi-string.
                    dataType = RegistryValueKind.MultiString;
                    // For example, {"a","b"} becomes "a\0b\0\0", which is 5 UTF-16 chars or 10
                    // bytes. An empty collection becomes "\0\0", which is 4 bytes.
                    data = Encoding.Unicode.GetBytes(string.Join("\0", ((System.Collections.Generic.IEnumerable<string>)value).ToArray()) + "\0\0");
                }
                else if (prop.PropertyType == typeof(bool))
                {
                    dataType = RegistryValueKind.DWord;
                    // Booleans are stored as DWORD 1 or 0.
                    data = BitConverter.GetBytes((bool) value ? 1 : 0);
                }
                else
                {
                    dataType = RegistryValueKind.DWord;
                    // Any other property type must be boxed as int here.
                    data = BitConverter.GetBytes((int) value);
                }

                rc = NativeMethods.RegSetValueEx(key, valueName, 0, dataType, data, data.Length);
                if (rc != Win32.Success)
                {
                    throw new IOException("RegSetValueEx error: " + rc);
                }
            }
        }
    }
}
