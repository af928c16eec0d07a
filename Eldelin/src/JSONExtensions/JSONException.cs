/*
 * An exception type that carries only a message string.
 */
using System;

namespace Eldelin.JSONExtensions
{
    public class JSONException : Exception
    {
        public JSONException(String m) : base(m) { }
    }
}
