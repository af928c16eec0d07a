/*
 * Parses text as a Guid in any format that Guid.TryParse accepts, and returns false when it fails.
 */
using System;

namespace Base
{
    public static class UID
    {
        public static bool TryDecodeGUID(string s, out Guid guid)
        {
            return Guid.TryParse(s, out guid);
        }
    }
}
