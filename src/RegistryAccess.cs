/*
 * Bit flags that are combined with | to request registry key rights, with Wow64Res combining both
 * view bits.
 */
using System;

namespace Obrotro.GroupPolicy.Accessors
{
    [Flags]
    internal enum RegistryAccess
    {
        QueryValue = 1,
        SetValue = 2,
        CreateSubKey = 4,
        EnumerateSubKey = 8,
        Notify = 16,
        CreateLink = 32,
        Wow6432Key = 512,
        Wow6464Key = 256,
        Wow64Res = Wow6432Key | Wow6464Key
    }
}
