/*
 * Immutable, serializable value pairs and triples. Their fields are set only by the constructor
 * and read through get-only properties, and ToString renders them in parentheses.
 */
using System;

namespace Eldelin
{
    [Serializable]
    public struct Pair<TFirst, TSecond>
    {
        TFirst _first;
        TSecond _second;
        public Pair(TFirst first, TSecond second)
        {
            _first = first;
            _second = second;
        }

        public TFirst First { get { return _first; } }
        public TSecond Second { get { return _second; } }

        public override string ToString()
        {
            // String concatenation treats a null item as empty text, so a Pair of "x" and null
            // prints as "(x, )".
            return "(" + _first + ", " + _second + ")";
        }
    }

    [Serializable]
    public struct Triple<TFirst, TSecond, TThird>
    {
        TFirst _first;
        TSecond _second;
        TThird _third;
        public Triple(TFirst first, TSecond second, TThird third)
        {
            _first = first;
            _second = second;
            _third = third;
        }

        public TFirst First { get { return _first; } }
        public TSecond Second { get { return _second; } }
        public TThird Third { get { return _third; } }

        public override string ToString()
        {
            return "(" + _first + ", " + _second + "," + _third + ")";
        }
    }
}
