namespace Eldelin
{
    /// <summary>
    /// Values the host fills in.
    /// </summary>
    public static class Debug
    {
        public static string UserId { get; set; }
        public static string SerialNumber { get; set; }

        /// <summary>
        /// Machine value 0, a build without a number, until the host sets it.
        /// </summary>
        public static Version Version { get; set; } = new Version(0, "", "");

        public static string Token { get; set; }
    }
}
