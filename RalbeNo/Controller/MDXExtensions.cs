/*
 * String helpers for MDX member expressions. One splits a tuple string into its member names,
 * three return the leading dot-separated segments of a member, and one locates a bracketed measure
 * reference inside a longer text. The two scanners read their input one character at a time
 * through a small integer state machine. Past the end of the text they read '\0', so the end is
 * handled like any other character. The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace RalbeNo.Controller
{
    public static class MDXExtensions
    {
        /// <summary>
        /// Splits a tuple such as "([Product].[Color].&amp;[Red], [Measures].[Qty])" into
        /// "[Product].[Color].&amp;[Red]" and "[Measures].[Qty]". Null or empty input gives an
        /// empty list, and malformed input throws FormatException.
        /// </summary>
        public static IEnumerable<string> MDXMembersOf(this string tuple)
        {
            if (String.IsNullOrEmpty(tuple))
                return new List<string>();
            // '&' - skipMemberName, '[' - memberName
            System.Func<string, int, char> charAt = (x, i) =>
            {
                // Reading past the end keeps returning '\0', so a state that handles the end and
                // continues reads '\0' again on the next step until state 3 breaks.
                if (i < x.Length) return x[i];
                else return '\0';
            };

            string strTuple = tuple;
            bool startParenthesis = tuple.StartsWith("(");
            bool endParenthesis = tuple.EndsWith(")");
            // Outer parentheses are optional but must come as a pair; a single one at either end
            // throws.
            if (startParenthesis && endParenthesis)
                strTuple = tuple.Substring(1, tuple.Length - 2);
            else if (startParenthesis && !endParenthesis)
                throw new FormatException();
            else if (!startParenthesis && endParenthesis)
                throw new FormatException();

            // DEFAULTMEMBER has no brackets, so it is swapped for a bracketed placeholder the
            // scanner accepts, and swapped back in the result.
            bool hasDefaultMembers = strTuple.IndexOf("DEFAULTMEMBER", StringComparison.InvariantCulture) != -1;
            if (hasDefaultMembers)
                strTuple = strTuple.Replace("DEFAULTMEMBER", "&[µ]");


            int index = 0;
            // States: -1 expects a segment start ('[' or '&'), 0 follows that start, 1 is inside
            // brackets, 2 follows a closing ']', and 3 skips the separators between members.
            int state = -1;
            var stringBuilder = new StringBuilder();
            List<string> list = new List<string>();
            while (true)
            {
                char c = charAt(strTuple, index++);
                if (state == -1)
                {
                    if (c != '[' && c != '&')
                        throw new FormatException();
                    state = 0;
                    stringBuilder.Append(c);
                }
                else if (state == 0)
                {
                    // An empty "[]" throws. A start followed directly by ',' or the end moves to
                    // state 2 with the same character, which closes the member there.
                    if (c == ']')
                        throw new FormatException();
                    else if (c == '\0' || c == ',')
                    {
                        state = 2;
                    }
                    else
                    {
                        state = 1;
                        stringBuilder.Append(c);
                        continue;
                    }
                }
                if (state == 1)
                {
                    if (c == '\0')
                        throw new FormatException();
                    if (c == ']')
                    {
                        state = 2;
                        stringBuilder.Append(c);
                        continue;
                    }
                    stringBuilder.Append(c);
                }
                else if (state == 2)
                {
                    // A second ']' right after a ']' is an escaped bracket inside the name, so
                    // "[A]]B]" stays one segment. A '.' starts the next segment, and a space, ','
                    // or the end closes the member.
                    if (c == ']')
                    {
                        state = 1;
                        stringBuilder.Append(c);
                        continue;
                    }
                    if (c == '.')
                    {
                        state = -1;
                        stringBuilder.Append(c);
                        continue;
                    }
                    if (c == ' ' || c == ',' || c == '\0')
                    {
                        state = 3;
                        list.Add(stringBuilder.ToString());
                        stringBuilder.Clear();
                        continue;
                    }
                }
                else if (state == 3)
                {
                    if (c == '\0')
                        break;
                    if (c == ' ' || c == ',')
                    {
                        state = 3;
                        continue;
                    }
                    // Any other character starts the next member; stepping index back lets state
                    // -1 check that same character.
                    state = -1;
                    --index;
                    continue;
                }
            }
            if (!hasDefaultMembers)
                return list;
            return from x in list select x.Replace("&[µ]", "DEFAULTMEMBER");
        }

        /// <summary>
        /// Returns the first segment, "[Sales]" from "[Sales].[Region]". The split ignores
        /// brackets, so a dot inside a bracketed name also splits.
        /// </summary>
        public static string MDXDimensionOf(this string member)
        {
            Debug.Assert(!String.IsNullOrEmpty(member));
            string[] segments = member.Split(new char[] { '.' });
            // Debug.Assert is dropped in release builds; there a member without a dot returns the
            // whole string.
            Debug.Assert((segments.Length > 1));
            return segments[0];
            
        }
        /// <summary>
        /// Returns the first two segments, "[Sales].[Region]" from "[Sales].[Region].&amp;[North]";
        /// with fewer segments in a release build, segments[1] throws IndexOutOfRangeException.
        /// </summary>
        public static string MDXHierarchyOf(this string member)
        {
            Debug.Assert(!String.IsNullOrEmpty(member));
            string[] segments = member.Split(new char[] { '.' });
            Debug.Assert((segments.Length > 1));
            return String.Format("{0}.{1}", segments[0], segments[1]);

        }
        /// <summary>
        /// Gives the first three dot segments, for example "[Sales].[Region].[Region]" from
        /// "[Sales].[Region].[Region].&amp;[North]".
        /// </summary>
        public static string MDXLevelOf(this string member)
        {
            Debug.Assert(!String.IsNullOrEmpty(member));
            string[] segments = member.Split(new char[] { '.' });
            Debug.Assert((segments.Length > 2));
            return String.Format("{0}.{1}.{2}", segments[0], segments[1], segments[2]);
        }

        /// <summary>
        /// Examines only the first bracketed reference in sInput. It returns that reference's start
        /// and sets len to its length, or returns -1 with len 0 when the reference does not end as
        /// described below or lacks "[measures]".
        /// </summary>
        public static int IndexOfMeasure(
            this string sInput,
            out int len)
        {
            len = 0;
            if (String.IsNullOrEmpty(sInput))
                return -1;
            System.Func<string, int, char> charAt = (x, i) =>
            {
                if (i < x.Length) return x[i];
                else return '\0';
            };

            int startIndex = -1;
            int index = 0;
            // States: -1 skips to the next '[', 0 is inside brackets, 1 follows a ']'. dotCount
            // counts the dots that join segments, and only the first '[' sets startIndex.
            int state = -1;
            int dotCount = 0;
            while (true)
            {
                char c = charAt(sInput, index++);
                // At the end of the text, a reference closed by ']' is measured to the end
                // whatever dotCount is, so "[Measures]" alone gives 0 and len 10. An unclosed one
                // gives -1.
                if (c == 0)
                {
                    if (state == -1 || state == 0)
                    {
                        startIndex = -1;
                        len = 0;
                    }
                    if (state == 1)
                    {
                        len = index - startIndex - 1;
                    }
                    break;
                }
                if (state == -1)
                {
                    if (c != '[')
                        continue;
                    state = 0;
                    if (dotCount == 0)
                        startIndex = index - 1;
                    continue;
                }
                else if (state == 0)
                {
                    if (c != ']')
                        continue;
                    state = 1;
                    continue;
                }
                else if (state == 1 && c == ']')
                {
                    state = 0;
                    continue;
                }
                else if (state == 1 && c == '.')
                {
                    dotCount++;
                    state = -1;
                    continue;
                }
                else if (dotCount == 1)
                {
                    // A character after the second segment ends the reference just before it. In
                    // "[Measures].[Qty]*2" the '*' is read at 16 and index is then 17, so len is
                    // 17 - 0 - 1 = 16.
                    len = index - startIndex - 1;
                    break;
                }
                else 
                {
                    // Any other character after a ']' means no match: one before the first dot, as
                    // in "[A] .[B]", or one after a third segment.
                    startIndex = -1;
                    len = 0;
                    break;
                }
            }
            if (startIndex >= 0 && len > 0)
            {
                // The match must contain "[measures]" in any letter case, in either segment.
                if (!sInput.Substring(startIndex, len).ToLower().Contains("[measures]"))
                {
                    startIndex = -1;
                    len = 0;
                }
            }
            return startIndex;
        } 
    }

}
