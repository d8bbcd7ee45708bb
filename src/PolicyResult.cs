namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Specifies what provided the policy setting.
    /// </summary>
    public enum PolicyResult
    {
        /// <summary>
        /// The setting was provided by an enabled group policy object.
        /// </summary>
        EnabledGpo,

        /// <summary>
        /// The setting was provided by a disabled group policy object.
        /// </summary>
        DisabledGpo,
        
        /// <summary>
        /// The setting was provided from the local storage area (Obrotro Policies on the session machine).
        /// </summary>
        Local,

        /// <summary>
        /// The setting was provided from a session-included property.
        /// </summary>
        SessionProperty,

        /// <summary>
        /// There are no policy settings available, and the default for the specific setting has been used.
        /// </summary>
        Default,

        /// <summary>
        /// The setting was read from the in-memory cache.
        /// </summary>
        Cache
    }
}
