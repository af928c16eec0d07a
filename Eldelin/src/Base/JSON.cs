/*
 * Converts JSON text into plain .NET values with System.Text.Json: objects become JDictionary and
 * arrays JList, filled recursively by _Convert. A JDictionary can be written back out as compact
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Base
{
    public class JDictionary : Dictionary<string, object>
    {
        /// <summary>
        /// Compact JSON on one line.
        /// </summary>
        public string ToOneLine()
        {
            // Uses the serializer's default options, so nested JDictionary and JList values are
            // written as JSON objects and arrays.
            return JsonSerializer.Serialize(this);
        }
    }

    public class JList : List<object>
    {
    }

    public static class JSON
    {
        /// <summary>
        /// Turns JSON text into JDictionary, JList, string, long or double, bool or null; throws on
        /// bad text.
        /// </summary>
        public static object JsonDecode(string text)
        {
            // The document is disposed once conversion is done; the returned values are new
            // objects and strings read out of it.
            using (var doc = JsonDocument.Parse(text))
            {
                return _Convert(doc.RootElement);
            }
        }

        static object _Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new JDictionary();
                    foreach (var p in e.EnumerateObject())
                    {
                        // If the parser passes a repeated key, the indexer overwrites the earlier
                        // value, so the last one wins.
                        d[p.Name] = _Convert(p.Value);
                    }
                    return d;
                case JsonValueKind.Array:
                    var l = new JList();
                    foreach (var v in e.EnumerateArray())
                    {
                        l.Add(_Convert(v));
                    }
                    return l;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    long n;
                    // Integers that fit in a long come back as long. Fractions, exponents and
                    // larger integers come back as double: 3 gives 3L, while 3.0 and 1e2 give 3.0
                    // and 100.0.
                    if (e.TryGetInt64(out n))
                        return n;
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                // JSON null gives null.
                default:
                    return null;
            }
        }
    }
}
