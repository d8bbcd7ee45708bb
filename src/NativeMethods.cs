/*
 * Declares the Win32 entry points the library calls. The advapi32 functions open, create, read,
 * write, delete, count and watch registry keys, and the userenv functions enter and leave the
 * machine or user critical policy section. Each registry call returns a Win32 error code, compared
 * against the constants in Win32, rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Registry (advapi32) and policy section (userenv) entry points.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
        internal static extern int RegOpenKeyEx(RegistryHandle hKey, string lpSubKey, int ulOptions, RegistryAccess samDesired, out RegistryHandle phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegCreateKeyExW")]
        internal static extern int RegCreateKeyEx(RegistryHandle hKey, string lpSubKey, int reserved, string lpClass, int dwOptions, RegistryAccess samDesired, IntPtr lpSecurityAttributes, out RegistryHandle phkResult, out int lpdwDisposition);

        [DllImport("advapi32.dll")]
        internal static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Called with a null lpData, this reports the value's size in lpcbData; with a buffer too
        /// small for the data it returns ERROR_MORE_DATA and the needed size.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
        internal static extern int RegQueryValueEx(RegistryHandle hKey, string lpValueName, IntPtr lpReserved, out RegistryValueKind lpType, byte[] lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegSetValueExW")]
        internal static extern int RegSetValueEx(RegistryHandle hKey, string lpValueName, int reserved, RegistryValueKind dwType, byte[] lpData, int cbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteValueW")]
        internal static extern int RegDeleteValue(RegistryHandle hKey, string lpValueName);

        /// <summary>
        /// samDesired selects the 32-bit or 64-bit registry view the key is deleted from; reserved
        /// must be zero.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteKeyExW")]
        internal static extern int RegDeleteKeyEx(RegistryHandle hKey, string lpSubKey, RegistryAccess samDesired, int reserved);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteKeyW")]
        internal static extern int RegDeleteKey(RegistryHandle hKey, string lpSubKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryInfoKeyW")]
        internal static extern int RegQueryInfoKey(RegistryHandle hKey, out StringBuilder lpClass, ref uint lpcchClass, IntPtr lpReserved,
                                                   out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues,
                                                   out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen, out uint lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

        /// <summary>
        /// Each successful call signals hEvent once for the next matching change, so watching
        /// further changes needs another call.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern int RegNotifyChangeKeyValue(RegistryHandle hKey, bool bWatchSubtree, NotifyFilter dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

        /// <summary>
        /// Returns a section handle that LeaveCriticalPolicySection must receive later, or
        /// IntPtr.Zero on failure, with the cause kept for Marshal.GetLastWin32Error because
        /// SetLastError is set; while the section is held, policy processing for that scope waits.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern IntPtr EnterCriticalPolicySection(bool bMachine);

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool LeaveCriticalPolicySection(IntPtr hSection);
    }
}
