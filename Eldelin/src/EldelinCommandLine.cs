namespace Eldelin
{
    public static class EldelinCommandLine
    {
        static string[] _args = new string[0];

        /// <summary>
        /// The host's Main hands its args over.
        /// </summary>
        public static void Initialize(string[] args)
        {
            _args = args;
        }

        /// <summary>
        /// The value of "-name=value" or "--name=value", "" for a bare "-name", null when absent.
        /// </summary>
        public static string Get(string name)
        {
            foreach (var arg in _args)
            {
                if (!arg.StartsWith("-"))
                    continue;
                var s = arg.Substring(arg.StartsWith("--") ? 2 : 1);
                var eq = s.IndexOf('=');
                if (eq < 0 ? s == name : s.Substring(0, eq) == name)
                    return eq < 0 ? "" : s.Substring(eq + 1);
            }
            return null;
        }
    }
}
