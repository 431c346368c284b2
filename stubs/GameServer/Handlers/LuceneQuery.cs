// Stand-in of the game's server: the small part of Lucene's query syntax that the client's
// LuceneQueryBuilder writes for a_llsReq, evaluated over one level's indexed fields:
//   field:value   field:value~ (fuzzy)   field:[a TO b]   field:(x y)   field:(+a +b )   field:(-a -b )
//   -field:value  (subquery)   AND / OR (AND binds tighter; terms side by side are OR, as in Lucene)
// Text fields (name, description, author, tag) match a contained word, case-insensitively; a bare
// term searches them all; other fields compare as numbers when both sides are numbers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GameServer.Handlers
{
    public abstract class LuceneQuery
    {
        public abstract bool Match(Dictionary<string, List<string>> doc);

        static readonly string[] TextFields = { "name", "description", "author", "tag" };

        /// <summary>
        /// Blank text here gives a query that matches every level, and an unmatched ')' ends
        /// parsing with the rest of the text ignored; Lucene's classic QueryParser throws a
        /// ParseException for both.
        /// </summary>
        public static LuceneQuery Parse(string text)
        {
            Parser p = new Parser { s = text ?? string.Empty };
            LuceneQuery q = p.Or();
            return q;
        }

        sealed class All : LuceneQuery { public override bool Match(Dictionary<string, List<string>> d) { return true; } }

        /// <summary>
        /// A query made only of negated clauses, such as -tag:x, matches every level lacking x
        /// here, while in Lucene a boolean query with only prohibited clauses matches nothing; a
        /// field group of only minus values behaves the same way here.
        /// </summary>
        sealed class Not : LuceneQuery
        {
            public LuceneQuery Q;
            public override bool Match(Dictionary<string, List<string>> d) { return !Q.Match(d); }
        }

        sealed class Bool : LuceneQuery
        {
            public bool IsAnd;
            public List<LuceneQuery> Parts = new List<LuceneQuery>();
            public override bool Match(Dictionary<string, List<string>> d)
            {
                if (Parts.Count == 0) return true;
                return IsAnd ? Parts.All(p => p.Match(d)) : Parts.Any(p => p.Match(d));
            }
        }

        /// <summary>field:value, field:[lo TO hi], or field:( [+|-]v ... ).</summary>
        sealed class Term : LuceneQuery
        {
            public string Field;        // null: any text field
            public string Value, Low, High;
            public List<string> Group;  // values of field:( ... ) with their +/- prefixes

            public override bool Match(Dictionary<string, List<string>> d)
            {
                IEnumerable<string> fields = Field == null ? TextFields : new[] { Field };
                List<string> values = new List<string>();
                foreach (string f in fields)
                {
                    List<string> v;
                    if (d.TryGetValue(f, out v)) values.AddRange(v);
                }
                bool text = Field == null || Array.IndexOf(TextFields, Field) >= 0;
                if (Group != null)
                {
                    List<string> plain = Group.Where(g => !g.StartsWith("+") && !g.StartsWith("-")).ToList();
                    foreach (string g in Group)
                    {
                        if (g.StartsWith("+") && !values.Any(v => Eq(v, g.Substring(1), text))) return false;
                        if (g.StartsWith("-") && values.Any(v => Eq(v, g.Substring(1), text))) return false;
                    }
                    return plain.Count == 0 || plain.Any(g => values.Any(v => Eq(v, g, text)));
                }
                if (Low != null)
                    return values.Any(v => InRange(v, Low, High));
                return values.Any(v => Eq(v, Value, text));
            }

            static bool Eq(string have, string want, bool text)
            {
                if (want == "*") return have != string.Empty;
                bool fuzzy = want.EndsWith("~");
                if (fuzzy) want = want.TrimEnd('~');
                // Fuzzy terms here are plain case-insensitive substring tests rather than Lucene's
                // edit-distance matching. Text fields also match any substring, so "cat" finds
                // "concatenate", where Lucene compares whole analyzed terms.
                if (text || fuzzy) return have.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                double a, b;
                if (Num(have, out a) && Num(want, out b)) return a == b;
                return string.Equals(have, want, StringComparison.OrdinalIgnoreCase);
            }

            static bool InRange(string have, string lo, string hi)
            {
                double v, l, h;
                if (Num(have, out v))
                    return (lo == "*" || Num(lo, out l) && v >= l) && (hi == "*" || Num(hi, out h) && v <= h);
                return (lo == "*" || string.CompareOrdinal(have, lo) >= 0) && (hi == "*" || string.CompareOrdinal(have, hi) <= 0);
            }

            static bool Num(string s, out double d) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d); }
        }

        sealed class Parser
        {
            public string s;
            int i;

            void Space() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

            bool Word(string w)
            {
                Space();
                if (string.CompareOrdinal(s, i, w, 0, w.Length) == 0 && (i + w.Length == s.Length || char.IsWhiteSpace(s[i + w.Length]) || s[i + w.Length] == '('))
                {
                    i += w.Length;
                    return true;
                }
                return false;
            }

            bool AtEnd() { Space(); return i >= s.Length || s[i] == ')'; }

            public LuceneQuery Or()
            {
                Bool or = new Bool { IsAnd = false };
                if (AtEnd()) return new All();
                or.Parts.Add(And());
                while (!AtEnd())
                {
                    Word("OR");     // terms side by side are OR as well
                    if (AtEnd()) break;
                    or.Parts.Add(And());
                }
                return or.Parts.Count == 1 ? or.Parts[0] : or;
            }

            LuceneQuery And()
            {
                Bool and = new Bool { IsAnd = true };
                and.Parts.Add(Unary());
                while (Word("AND"))
                {
                    if (AtEnd()) break;
                    and.Parts.Add(Unary());
                }
                return and.Parts.Count == 1 ? and.Parts[0] : and;
            }

            LuceneQuery Unary()
            {
                Space();
                if (Word("NOT")) return new Not { Q = Unary() };
                if (s[i] == '-') { i++; return new Not { Q = Unary() }; }
                if (s[i] == '+') { i++; return Unary(); }
                if (s[i] == '(')
                {
                    i++;
                    LuceneQuery q = Or();
                    Space();
                    if (i < s.Length && s[i] == ')') i++;
                    return q;
                }
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != ')' && s[i] != ':') i++;
                string word = s.Substring(start, i - start);
                if (i >= s.Length || s[i] != ':')
                    return new Term { Value = word };
                i++;    // ':'
                Term t = new Term { Field = word };
                if (i < s.Length && s[i] == '[')
                {
                    int end = s.IndexOf(']', i);
                    if (end < 0) end = s.Length;
                    string[] parts = s.Substring(i + 1, end - i - 1).Split(new[] { " TO " }, StringSplitOptions.None);
                    t.Low = parts[0].Trim();
                    t.High = parts.Length > 1 ? parts[1].Trim() : t.Low;
                    i = Math.Min(s.Length, end + 1);
                }
                else if (i < s.Length && s[i] == '(')
                {
                    int end = s.IndexOf(')', i);
                    if (end < 0) end = s.Length;
                    t.Group = s.Substring(i + 1, end - i - 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
                    i = Math.Min(s.Length, end + 1);
                }
                else
                {
                    start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != ')') i++;
                    t.Value = s.Substring(start, i - start);
                }
                return t;
            }
        }
    }
}
