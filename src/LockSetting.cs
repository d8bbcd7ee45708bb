namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Specifies if the session OS Windows Registry will be "locked".
    /// </summary>
    public enum LockSetting
    {
        /// <summary>
        /// Support for locking depends on the operating system.
        /// </summary>
        Automatic,

        /// <summary>
        /// Support is enabled.
        /// </summary>
        Yes,

        /// <summary>
        /// Support is disabled.
        /// </summary>
        No
    }
}
