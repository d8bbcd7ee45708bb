/*
 * Bit flags, each a distinct power of two, so values combine.
 */
using System;

namespace Obrotro.GroupPolicy.Accessors
{
    [Flags]
    internal enum NotifyFilter
    {
        ChangeName = 1,
        ChangeAttributes = 2,
        ChangeLastSet = 4,
        ChangeSecurity = 8
    }
}
