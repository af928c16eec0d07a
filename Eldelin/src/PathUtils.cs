/*
 * Joins any number of path segments left to right with Path.Combine; a rooted later segment
 * discards everything before it.
 */
using System.IO;

namespace Eldelin
{
    public class PathUtils
    {
        public static string Combine(params string[] parts)
        {
            string outpath = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                outpath = System.IO.Path.Combine(outpath, parts[i]);
            }
            return outpath;
        }
    }
}
