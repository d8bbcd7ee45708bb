namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// This enum maintains the different levels of severity of the message being traced.
    /// </summary>
    internal enum Severity
    {
        /// <summary>
        /// Lower numbers mark more severe messages, from Critical at 0 to Insignificant at 9.
        /// </summary>
        Critical        = 0,
        Urgent          = 1,
        Significant     = 2,
        Important       = 3,
        ImportantDetailed = 4,
        Informational   = 5,
        InformationalDetailed = 6,
        Notable         = 7,
        NotableDetailed = 8,
        Insignificant   = 9
    }
}
