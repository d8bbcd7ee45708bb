namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Specifies if the in-memory policy settings cache will be used and updated.
    /// </summary>
    public enum CacheSetting
    {
        /// <summary>
        /// Support for caching depends on the operating system.
        /// </summary>
        Automatic,
        
        /// <summary>
        /// Support is enabled and the policy settings will also be loaded upon policy instantiation
        /// </summary>
        Preload,

        /// <summary>
        /// Support is enabled.
        /// </summary>
        Yes,

        /// <summary>
        /// Support is disabled.
        /// </summary>
        No,

        /// <summary>
        /// Nothing is preloaded, no listener starts, and each lookup reads the registry.
        /// </summary>
        Monitor
    }
}
