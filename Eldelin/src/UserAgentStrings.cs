/*
 * Supplies User-Agent strings: fixed browser and media-player identities, plus two strings built
 * from the app's own serial, user, version, app name, OS and platform. The internal string is
 * cached and rebuilt whenever the current user id differs from the one it was built with. The
 * external string is built on first read and then kept for the life of the process.
 */
using System;

namespace Eldelin
{
    public static class UserAgentStrings
    {
        public const string Firefox2 = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.1.9) Gecko/20071025 Firefox/2.0.0.9";
        public const string Firefox3 = "Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9) Gecko/2008052906 Firefox/3.0";
        public const string IE6 = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
        public const string IE7 = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; InfoPath.2; .NET CLR 3.5.21022)";
        public const string WMP11 = "Windows-Media-Player/11.0.6000.6344";

        private static string _internal;
        private static string _external;

        private static string _lastuserid;

        public static String ZalsabexInternal
        {
            get
            {
                // The cached string is rebuilt only when the user id changes; serial, version and
                // OS are refreshed only as part of that rebuild.
                if (_internal == null || _lastuserid != Debug.UserId)
                {
                    _lastuserid = Debug.UserId;
                    var builder = new System.Text.StringBuilder();
                    builder.AppendFormat("serial={0}", Debug.SerialNumber);
                    if (Debug.UserId != null)
                    {
                        builder.AppendFormat(",userid={0}", Debug.UserId);
                    }
                    // Outside a dev environment this sends the machine value and branch, for
                    // example version=1200-stable; a dev environment sends version=dev.
                    if (!Base.Utils.IsDevEnvironment)
                    {
                        builder.AppendFormat(",version={0}-{1}", Debug.Version.MachineValue, Debug.Version.Branch);
                    }
                    else
                    {
                        builder.Append(",version=dev");
                    }
                    if (Base.Utils.AppNameWithModifier != null)
                    {
                        builder.AppendFormat(",appname={0}", Base.Utils.AppNameWithModifier);
                    }
                    // Commas separate the fields, so any comma in the OS text becomes '_' and
                    // cannot be read as a separator.
                    builder.AppendFormat(",os={0}", Base.Utils.OSVersion.Replace(",", "_"));
                    _internal = builder.ToString();
                }
                return _internal;
            }
        }

        public static String ZalsabexExternal
        {
            get
            {
                // Built once, so unlike the internal string it ignores later changes to the user
                // or version.
                if (_external == null)
                {
                    var builder = new System.Text.StringBuilder();
                    builder.Append("Zalsabex/");
                    // A positive machine value is used as the version; otherwise the environment
                    // decides between dev and cloud, giving for example "Zalsabex/dev (App;
                    // Platform)".
                    if (Debug.Version.MachineValue > 0)
                    {
                        builder.Append(Debug.Version.MachineValue);
                    }
                    else
                    {
                        if (Base.Utils.IsDevEnvironment)
                            builder.Append("dev");
                        else
                            builder.Append("cloud");
                    }
                    builder.AppendFormat(" ({0}; {1})", Base.Utils.AppNameWithModifier, Base.Utils.Platform);
                    _external = builder.ToString();
                }
                return _external;
            }
        }
    }
}
