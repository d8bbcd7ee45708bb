namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Win32 error codes that the registry calls return.
    /// </summary>
    internal static class Win32
    {
        public const int Success = 0;
        public const int FileNotFound = 2;
        public const int AccessDenied = 5;
    }
}
