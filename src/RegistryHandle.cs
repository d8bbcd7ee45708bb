/*
 * Wraps a native registry key handle. Handles made by the parameterless constructor are owned and
 * closed through RegCloseKey, while the predefined LocalMachine root is never released.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.GroupPolicy.Accessors
{
    internal class RegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal RegistryHandle() : base(true)
        {
        }

        internal static readonly RegistryHandle LocalMachine = new RegistryHandle(new IntPtr(-2147483646));
        
        private RegistryHandle(IntPtr handle) : base(false)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.RegCloseKey(handle) == 0;
        }
    }
}
