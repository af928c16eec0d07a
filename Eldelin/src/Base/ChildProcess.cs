/*
 * Starts a process after splitting its argument string the way a POSIX shell would. Start moves
 * each resulting word into StartInfo.ArgumentList and then clears Arguments, because
 * ProcessStartInfo refuses to start with both set. Start hides Process.Start instead of overriding
 * it, so a caller that holds the object as a Process gets the base Start and no splitting.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Base
{
    /// <summary>
    /// A Process whose Start() first splits StartInfo.Arguments as a POSIX shell would (single
    /// quotes, double quotes, backslash) into the argument list; .NET would split it by Windows
    /// rules.
    /// </summary>
    public class ChildProcess : Process
    {
        public new bool Start()
        {
            foreach (var arg in _Split(StartInfo.Arguments))
            {
                StartInfo.ArgumentList.Add(arg);
            }
            StartInfo.Arguments = "";
            return base.Start();
        }

        /// <summary>
        /// Walks the string once, tracking the open quote character ('\0' for none) and whether a
        /// word has begun. For example, a 'b c' "d\"e" gives the three arguments a, b c and d"e.
        /// </summary>
        static List<string> _Split(string s)
        {
            var args = new List<string>();
            var word = new StringBuilder();
            bool inword = false;
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quote == '\'')
                {
                    if (c == '\'') quote = '\0'; else word.Append(c);
                }
                else if (quote == '"')
                {
                    // Inside double quotes a backslash escapes only these.
                    if (c == '"') quote = '\0';
                    else if (c == '\\' && i + 1 < s.Length && "\"\\$`".IndexOf(s[i + 1]) >= 0) word.Append(s[++i]);
                    else word.Append(c);
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    // A word counts as begun at the quote itself, so an empty pair of quotes still
                    // gives one empty argument.
                    inword = true;
                }
                else if (c == '\\' && i + 1 < s.Length)
                {
                    // Outside quotes, a backslash takes the next character literally, whitespace
                    // included. A backslash as the very last character fails the length test,
                    // falls through to the final else and is kept.
                    word.Append(s[++i]);
                    inword = true;
                }
                else if (char.IsWhiteSpace(c))
                {
                    // A run of whitespace yields no empty arguments, because a word is added only
                    // once it has begun.
                    if (inword)
                        args.Add(word.ToString());
                    word.Clear();
                    inword = false;
                }
                else
                {
                    word.Append(c);
                    inword = true;
                }
            }
            // An unclosed quote raises no error; the text after it becomes the last argument.
            if (inword)
                args.Add(word.ToString());
            return args;
        }
    }
}
