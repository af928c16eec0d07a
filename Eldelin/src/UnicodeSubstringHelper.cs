/*
 * Tests whether one string contains another while ignoring ASCII case, and lets accented Latin
 * letters, a few ligatures and some symbols in the searched string stand for plain letters in the
 * sought string. Contains lowercases the sought string before searching, while
 * ContainsInnerStringMustBeLowercase and _Contains expect it to be lowercase already. The search
 * tries every start position in the outer string and walks the inner string from there, so its
 * cost grows with the product of the two lengths. The folding runs one way only: outer chars are
 * folded toward the inner string, never the reverse.
 */
using System;

namespace Eldelin
{
    public static class UnicodeSubstringHelper
    {
        /// <summary>
        /// Holds the lowercase form of each ASCII code point, indexed by the char itself. It is
        /// built once, so the inner loop does not call Char.ToLower for ASCII.
        /// </summary>
        private static char[] _lowertable;

        static UnicodeSubstringHelper()
        {
            // Char.ToLower follows the current culture at the moment the type is first used.
            _lowertable = new char[128];
            for (int i = 0; i < _lowertable.Length; i++)
            {
                _lowertable[i] = Char.ToLower((char)i);
            }
        }

        /// <summary>
        /// innerstring must already be lowercase. Outer ASCII chars are lowercased before the
        /// comparison, so an uppercase inner ASCII letter such as 'A' can never match.
        /// </summary>
        public static Boolean ContainsInnerStringMustBeLowercase(string outerstring, string innerstring)
        {
            return _Contains(outerstring, innerstring);
        }

        /// <summary>
        /// Lowercases innerstring with the culture-aware string.ToLower, so Contains("Café", "CAF")
        /// searches for "caf" and returns true.
        /// </summary>
        public static Boolean Contains(string outerstring, string innerstring)
        {
            return UnicodeSubstringHelper.ContainsInnerStringMustBeLowercase(outerstring, innerstring.ToLower());
        }

        /// <summary>
        /// Only ASCII goes through the table, and other chars come back unchanged. That is why the
        /// fold lists below name both upper- and lowercase accented code points, for example U+00C0
        /// and U+00E0 for 'a'.
        /// </summary>
        private static char _char_ToLower(char p)
        {
            if (p < 128) return _lowertable[p];
            return p;
        }

        /// <summary>
        /// Returns true at the first start index where every inner char matches. An empty outer
        /// string with a non-empty inner string returns false, because the outer loop never runs.
        /// </summary>
        public static Boolean _Contains(string outerstring, string innerstring)
        {
            // Let's assume innerstring is lowercase.
            if (innerstring.Length == 0)
                return true;
            for (int i = 0; i < outerstring.Length; i++) // go through the outer string looking for the first char of the inner string
            {
                bool matches = true; // Check to see if we've go a match starting at this character
                int extra = 0; // inner chars that a ligature took beyond one for its outer char
                // Each pass over j consumes one outer char, or one outer ligature that stands for
                // two inner chars.
                for (int j = 0; j < innerstring.Length; j++)
                {
                    // If we get the end of the outer string without matching, give up.
                    if (j + i - extra >= outerstring.Length)
                    {
                        matches = false;
                        break;
                    }
                    char innerchar = innerstring[j];
                    // (char)0 marks the end of the inner string, so a ligature test at the last
                    // inner char fails instead of reading past the end.
                    char innernextchar = (j == innerstring.Length - 1) ? (char)0 : innerstring[j + 1]; // Look at the next inner string char to see if we need special handling (e.g., ae ligature)
                    // The outer index is j + i - extra. Each ligature uses two inner chars for one
                    // outer char, and subtracting extra keeps the two strings aligned.
                    char tolower = _char_ToLower(outerstring[j + i - extra]); // find out what our next outerchar will be when lowercased (which can be different for non ascii)
                    // If the outer char is in base ASCII, just match it
                    if (tolower < 128)
                    {
                        // An ASCII outer char must equal the inner char exactly, so inner "é"
                        // never matches outer "e", although inner "e" matches outer "é".
                        if (tolower == innerchar)
                        {
                            continue; // ascii chars matched.
                        } else
                        {
                            // We don't match, we're done inspecting this character.
                            matches = false;
                            break;
                        }
                    } else
                    {
                        // The easy ASCII case didn't happen. Combining marks and Greek have no folded forms: they match only themselves.
                        if (tolower < 768 || tolower >= 1024)
                        {
                            // Scan the ASCII cases.
                            switch (innerchar)
                            {
                                // Each case accepts the non-ASCII outer chars that stand for this
                                // inner letter, and any other outer char clears matches. Outer
                                // chars in U+0300–U+03FF never reach this switch; they are
                                // compared after Char.ToLower, so outer 'Σ' matches inner 'σ'.
                                case 'a':
                                    {
                                        switch (tolower)
                                        {
                                            // Æ/æ and Ǽ/ǽ are one outer char standing for the two
                                            // inner letters "ae". Without an 'e' after the inner
                                            // 'a', the match fails.
                                            case 'Æ':
                                            case 'æ':
                                            case 'Ǽ':
                                            case 'ǽ':
                                                {
                                                    if (innernextchar == 'e')
                                                    {
                                                        // Skips the 'e' as well. Raising both j and extra
                                                        // means the loop's j++ lands past the pair while the
                                                        // outer index advances by one. Example: outer "Æb",
                                                        // inner "aeb": 'Æ' takes j=0 and 1, then j=2 reads
                                                        // outer index 2+0-1=1, which is 'b', and the search
                                                        // succeeds.
                                                        j++; extra++; continue;
                                                    }
                                                    matches = false;
                                                    break;
                                                }
                                            default:
                                                {
                                                    // These are single accented a's in both cases, such
                                                    // as 'à' (U+00E0) or 'Ā' (U+0100). Each one pairs
                                                    // one inner char with one outer char.
                                                    if (tolower >= '\u00c0' && tolower <= '\u00c5' ||
                                                        tolower >= '\u00e0' && tolower <= '\u00e5' ||
                                                        tolower >= '\u0100' && tolower <= '\u0105' ||
                                                        tolower >= '\u01cd' && tolower <= '\u01ce' ||
                                                        tolower >= '\u01de' && tolower <= '\u01e1' ||
                                                        tolower >= '\u01fa' && tolower <= '\u01fb' ||
                                                        tolower >= '\u0200' && tolower <= '\u0203')
                                                        ; // good.
                                                    else matches = false;
                                                    break;
                                                }
                                        }
                                        // This break is needed because the breaks inside the
                                        // nested switch leave only that switch, not the switch on
                                        // innerchar.
                                        break;
                                    }
                                case 'b':
                                    {
                                        if (tolower != '\u00df') matches = false;
                                        break;
                                    }
                                case 'c':
                                    {
                                        // Accepts Ç/ç and the accented c's at U+0106–U+010D.
                                        if (tolower == '\u00c7' || tolower == '\u00e7' ||
                                            (tolower >= 0x0106 && tolower <= 0x010D))
                                            ; // good
                                        else matches = false;
                                        break;
                                    }
                                case 'd':
                                    {
                                        if (tolower >= 0x010E && tolower <= 0x0111)
                                            ; // good
                                        else matches = false;
                                        break;
                                    }
                                case 'e':
                                    {
                                        // Accepts e with grave, acute, circumflex or diaeresis in
                                        // both cases (U+00C8–U+00CB, U+00E8–U+00EB), plus the
                                        // other accented e's listed up to U+0229.
                                        if (tolower >= 0xC8 && tolower <= 0xCB ||
                                            tolower >= 0xE8 && tolower <= 0xEB ||
                                            tolower >= 0x0112 && tolower <= 0x011B ||
                                            tolower >= 0x0204 && tolower <= 0x0207 ||
                                            tolower >= 0x0228 && tolower <= 0x0229)
                                            ;
                                        else matches = false;
                                        break;
                                    }
                                case 'g':
                                    {
                                        if (tolower >= 0x011C && tolower <= 0x0123)
                                            ;
                                        else matches = false;
                                        break;
                                    }
                                case 'h':
                                    {
                                        if (tolower >= 0x0124 && tolower <= 0x0127)
                                            ;
                                        else matches = false;
                                        break;
                                    }
                                case 'i':
                                    {
                                        // i and j
                                        if (tolower == 0x0132 || tolower == 0x0133)
                                        {
                                            // IJ/ij (U+0132/U+0133) stands for the inner pair "ij"
                                            // and is consumed in the same way as the ae ligature.
                                            if (innernextchar == 'j') { j++; extra++; continue; } else matches = false;
                                        }
                                        else if (tolower >= 0x00cc && tolower <= 0x00cf ||
                                         tolower >= 0x00ec && tolower <= 0x00ef ||
                                         tolower >= 0x0128 && tolower <= 0x0131 ||
                                         tolower >= 0x01cf && tolower <= 0x01d0 ||
                                         tolower >= 0x0208 && tolower <= 0x020b)
                                            ;
                                        else matches = false;
                                        break;
                                    }
                                case 'j':
                                    {
                                        if (tolower >= 0x0134 && tolower <= 0x0135)
                                            ;
                                        else matches = false;
                                        break;
                                    }
                                case 'k':
                                    {
                                        if (tolower >= 0x0136 && tolower <= 0x0138)
                                            ;
                                        else matches = false;
                                        break;
                                    }
                                case 'l':
                                    {
                                        if (tolower >= 0x0139 && tolower <= 0x0142)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 'm':
                                    {
                                        // this is either the letter M or "mu" the greek letter.
                                        if (tolower == 0xb5)
                                        {
                                            // Outer µ (U+00B5) stands for the inner pair "mu". In
                                            // every other case a non-ASCII outer char fails
                                            // against an inner 'm'.
                                            if (innernextchar == 'u') { j++; extra++; continue; } else matches = false;
                                        }
                                        else matches = false;
                                        break;
                                    }
                                case 'n':
                                    {
                                        // Accepts Ñ/ñ and the accented n's at U+0143–U+014B.
                                        if (tolower == 0xd1 || tolower == 0xf1)
                                            ;
                                        else if (tolower >= 0x0143 && tolower <= 0x014B)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 'o':
                                    {
                                        // o ligatures
                                        if (tolower == 0x0152 || tolower == 0x0153)
                                        {
                                            // Œ/œ stands for "oe" in the same way. The single-char
                                            // list below also accepts º, °, Ø and ø for a plain
                                            // 'o'.
                                            if (innernextchar == 'e') { j++; extra++; continue; } else matches = false;
                                        }
                                        else if (tolower >= 0xd2 && tolower <= 0xd6 ||
                                            tolower >= 0xf2 && tolower <= 0xf6 ||
                                            tolower == 0xba || tolower == 0xB0 || tolower == 0xD8 || tolower == 0xF8 ||
                                            tolower >= 0x014C && tolower <= 0x0151 ||
                                            tolower >= 0x01d1 && tolower <= 0x01d2 ||
                                            tolower >= 0x01ea && tolower <= 0x01eb ||
                                            tolower >= 0x020c && tolower <= 0x020f ||
                                            tolower >= 0x022e && tolower <= 0x0231)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 'r':
                                    {
                                        if (tolower >= 0x0154 && tolower <= 0x0159)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 's':
                                    {
                                        // This test runs before the single-char test, so ß spans
                                        // "ss" whenever it can. Example: outer "Straße", inner
                                        // "strasse": ß takes inner chars 4 and 5, then 'e' at j=6
                                        // pairs with outer index 6+0-1=5.
                                        if ((tolower == 0x00df) && (innernextchar == 's'))
                                        {
                                            j++; extra++; continue; // german sz ligature
                                        }
                                        // A ß with no second 's' after the inner 's' stands for
                                        // that single 's', so outer "Straß" matches inner "stras".
                                        if ((tolower >= 0x015a && tolower <= 0x0161) || tolower == 0x00df)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 't':
                                    {
                                        if (tolower >= 0x0162 && tolower <= 0x0167)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 'u':
                                    {
                                        // Besides the accented u's, a lone µ matches 'u', so outer
                                        // "µ" is found by inner "u" as well as by inner "mu".
                                        if (tolower >= 0x00d9 && tolower <= 0x00dc ||
                                            tolower >= 0x00f9 && tolower <= 0x00fc ||
                                            tolower == '\u00b5' ||
                                            tolower >= 0x0168 && tolower <= 0x0173 ||
                                            tolower >= 0x01d3 && tolower <= 0x01dc ||
                                            tolower >= 0x0214 && tolower <= 0x0217)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 'w':
                                    {
                                        if (tolower == 0x0174 || tolower == 0x0175)
                                            ; //good
                                        else matches = false;
                                        break;
                                    }
                                case 'y':
                                    {
                                        if (tolower >= 0x0176 && tolower <= 0x0178)
                                            ; // good
                                        else matches = false;
                                        break;
                                    }
                                case 'z':
                                    {
                                        if (tolower >= 0x0179 && tolower <= 0x017f)
                                            ; // good
                                        else matches = false;
                                        break;
                                    }
                                case '?':
                                    {
                                        // Inverted question mark
                                        if (tolower != 191) matches = false;
                                        break;
                                    }
                                case '!':
                                    {
                                        // Inverted exclamation mark
                                        if (tolower != 161) matches = false;
                                        break;
                                    }

                                // no accented forms are checked for these, nor for any other char: it matches only itself
                                case 'f':
                                case 'p':
                                case 'q':
                                case 'v':
                                case 'x':
                                default:
                                    // The culture-aware lowercasing of the outer char lets an
                                    // accented inner letter such as 'é' match outer 'É' or 'é'.
                                    if (Char.ToLower(tolower) != innerchar) matches = false;
                                    break;
                            }
                        }
                        else if (Char.ToLower(tolower) != innerchar) matches = false;
                    }
                    // matches is false here only when a mismatch was found. A ligature match
                    // leaves the loop through continue, and a full run ends with matches still
                    // true.
                    if (matches == false)
                        // If we found out we don't match this character, stop.  Move out of the innerstring
                        // matching loop, into the outer string matching loop.
                        break;
                }
                // If we got through the inner loop and we're really there, return true
                // Else go on in the outer loop and find another first character to man the inner string loop
                if (matches)
                    return true;
            }
            // If we never found it, falsey.
            return false;
        }
    }
}
