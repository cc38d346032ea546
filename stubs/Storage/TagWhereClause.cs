// Stand-in for the historian's document store: its where clauses over tag documents.
namespace ElleLix.Historian.Stubs.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using ElleLix.Historian.Models;

    /// <summary>
    /// Evaluates the where clauses of the tag documents: comparisons (= != &gt; &gt;= &lt; &lt;=)
    /// of t['Name'] (or c['Name']), t.Name or a bare Name with quoted strings, numbers, true and false; X IS
    /// [NOT] NULL; CONTAINS, STARTSWITH and ENDSWITH, alone or compared with true or false; And and
    /// Or (And binds first) and parentheses; in quotes a backslash escapes the next character. A
    /// document holds each property of the tag and each extended property, and of each a
    /// lower-cased copy under $Name_Normalized (a location's copy ends with '/'). A missing
    /// property, or values of different kinds, compare false.
    /// </summary>
    public static class TagWhereClause
    {
        private static readonly object Missing = new object();

        private static readonly Regex Token = new Regex(
            @"\s*(?:[tc]\['(?<name>(?:[^'\\]|\\.)*)'\]|t\.(?<name>[A-Za-z_$][\w$]*)|'(?<text>(?:[^'\\]|\\.|'')*)'|(?<number>-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)(?![\w.])|(?<symbol>!=|>=|<=|=|>|<|\(|\)|,)|(?<word>[A-Za-z_$][\w$]*))",
            RegexOptions.Compiled);

        /// <summary>
        /// Gives the test a where clause makes of a document; an empty clause passes all.
        /// </summary>
        public static Func<IDictionary<string, object>, bool> Parse(string whereClause)
        {
            if (string.IsNullOrWhiteSpace(whereClause))
            {
                return document => true;
            }

            var parser = new Parser(Tokenize(whereClause));
            var test = parser.Or();
            if (parser.Position < parser.Tokens.Count)
            {
                throw new FormatException("Syntax error in the where clause near '" + parser.Tokens[parser.Position].Value.Trim() + "'");
            }

            return document => Equals(test(document), true);
        }

        /// <summary>
        /// Gives the document of a tag: its properties, extended properties and their lower-cased
        /// copies.
        /// </summary>
        public static IDictionary<string, object> Document(Tag tag)
        {
            var document = new Dictionary<string, object>
            {
                { "FQN", tag.FQN }, { "TagId", tag.TagId }, { "Source", tag.Source }, { "TagName", tag.TagName },
                { "TagType", tag.TagType }, { "Description", tag.Description }, { "EngUnit", tag.EngUnit },
                { "EngUnitMin", tag.EngUnitMin }, { "EngUnitMax", tag.EngUnitMax }, { "InterpolationType", tag.InterpolationType },
                { "MessageOn", tag.MessageOn }, { "MessageOff", tag.MessageOff }
            };
            foreach (var property in tag.ExtendedProperties ?? new Dictionary<string, object>())
            {
                document[property.Key] = property.Value;
            }

            foreach (var name in document.Keys.ToList())
            {
                var value = Plain(document[name]);
                document[name] = value;
                var text = value as string;
                if (text != null && name.Equals("location", StringComparison.OrdinalIgnoreCase) && !text.EndsWith("/"))
                {
                    text += "/";
                }

                document["$" + name + "_Normalized"] = text?.ToLowerInvariant() ?? value;
            }

            return document;
        }

        private static object Plain(object value)
        {
            switch (value)
            {
                case null:
                case string _:
                case bool _:
                    return value;
                case DateTime time:
                    return time.ToString("o", CultureInfo.InvariantCulture);
                case IConvertible number:
                    return number.ToDouble(CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static List<Match> Tokenize(string clause)
        {
            var tokens = new List<Match>();
            var position = 0;
            while (position < clause.Length && clause.Substring(position).Trim().Length > 0)
            {
                var match = Token.Match(clause, position);
                if (!match.Success || match.Index != position)
                {
                    throw new FormatException("Syntax error in the where clause at " + position);
                }

                tokens.Add(match);
                position += match.Length;
            }

            return tokens;
        }

        private static bool IsWord(Match token, string word)
        {
            return token != null && token.Groups["word"].Success && token.Value.Trim().Equals(word, StringComparison.OrdinalIgnoreCase);
        }

        private static bool? Compare(string comparison, object left, object right)
        {
            if (left == Missing || right == Missing)
            {
                return null;
            }

            if (left == null || right == null)
            {
                return comparison == "=" ? left == right : comparison == "!=" ? left != right : (bool?)null;
            }

            int order;
            if (left is string leftText && right is string rightText)
            {
                order = string.CompareOrdinal(leftText, rightText);
            }
            else if (left is double leftNumber && right is double rightNumber)
            {
                order = leftNumber.CompareTo(rightNumber);
            }
            else if (left is bool && right is bool && (comparison == "=" || comparison == "!="))
            {
                order = left.Equals(right) ? 0 : 1;
            }
            else
            {
                return null;
            }

            switch (comparison)
            {
                case "=": return order == 0;
                case "!=": return order != 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                case "<": return order < 0;
                default: return order <= 0;
            }
        }

        private sealed class Parser
        {
            public Parser(List<Match> tokens)
            {
                this.Tokens = tokens;
            }

            public List<Match> Tokens { get; }

            public int Position { get; private set; }

            private Match Current => this.Position < this.Tokens.Count ? this.Tokens[this.Position] : null;

            public Func<IDictionary<string, object>, object> Or()
            {
                var left = this.And();
                while (IsWord(this.Current, "Or"))
                {
                    this.Position++;
                    var first = left;
                    var second = this.And();
                    left = d => Equals(first(d), true) || Equals(second(d), true);
                }

                return left;
            }

            private Func<IDictionary<string, object>, object> And()
            {
                var left = this.Primary();
                while (IsWord(this.Current, "And"))
                {
                    this.Position++;
                    var first = left;
                    var second = this.Primary();
                    left = d => Equals(first(d), true) && Equals(second(d), true);
                }

                return left;
            }

            private Func<IDictionary<string, object>, object> Primary()
            {
                if (this.Symbol("("))
                {
                    var inner = this.Or();
                    this.Expect(")");
                    return inner;
                }

                var function = this.Current?.Value.Trim().ToUpperInvariant();
                if (function == "CONTAINS" || function == "STARTSWITH" || function == "ENDSWITH")
                {
                    this.Position++;
                    this.Expect("(");
                    var text = this.Operand();
                    this.Expect(",");
                    var part = this.Operand();
                    this.Expect(")");
                    Func<IDictionary<string, object>, object> call = d => text(d) is string whole && part(d) is string piece
                        ? (function == "CONTAINS" ? whole.Contains(piece) : function == "STARTSWITH" ? whole.StartsWith(piece, StringComparison.Ordinal) : whole.EndsWith(piece, StringComparison.Ordinal))
                        : (object)null;
                    var test = this.Current?.Groups["symbol"].Value;
                    if (test != "=" && test != "!=")
                    {
                        return call;
                    }

                    this.Position++;
                    var value = this.Operand();
                    return d => Compare(test, call(d), value(d));
                }

                var left = this.Operand();
                if (IsWord(this.Current, "IS"))
                {
                    this.Position++;
                    var negate = IsWord(this.Current, "NOT");
                    this.Position += negate ? 1 : 0;
                    if (!IsWord(this.Current, "NULL"))
                    {
                        throw new FormatException("Syntax error in the where clause: IS needs NULL");
                    }

                    this.Position++;
                    return d => (left(d) == Missing || left(d) == null) != negate;
                }

                var comparison = this.Current?.Groups["symbol"].Value;
                if (string.IsNullOrEmpty(comparison) || comparison == "(" || comparison == ")" || comparison == ",")
                {
                    throw new FormatException("Syntax error in the where clause: a comparison is missing");
                }

                this.Position++;
                var right = this.Operand();
                return d => Compare(comparison, left(d), right(d));
            }

            private Func<IDictionary<string, object>, object> Operand()
            {
                var token = this.Current ?? throw new FormatException("Syntax error in the where clause: it ends too early");
                this.Position++;
                if (token.Groups["name"].Success || (token.Groups["word"].Success && !IsKeyword(token)))
                {
                    var name = token.Groups["name"].Success ? Regex.Replace(token.Groups["name"].Value, @"\\(.)", "$1") : token.Value.Trim();
                    return d => d.TryGetValue(name, out var value) ? value : Missing;
                }

                object constant;
                if (token.Groups["text"].Success)
                {
                    constant = Regex.Replace(token.Groups["text"].Value, @"\\(.)|''", m => m.Groups[1].Success ? m.Groups[1].Value : "'");
                }
                else if (token.Groups["number"].Success)
                {
                    constant = double.Parse(token.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                else if (IsWord(token, "true") || IsWord(token, "false"))
                {
                    constant = IsWord(token, "true");
                }
                else if (IsWord(token, "null"))
                {
                    constant = null;
                }
                else
                {
                    throw new FormatException("Syntax error in the where clause near '" + token.Value.Trim() + "'");
                }

                return d => constant;
            }

            private static bool IsKeyword(Match token)
            {
                return new[] { "true", "false", "null", "And", "Or", "IS", "NOT" }.Any(w => IsWord(token, w));
            }

            private bool Symbol(string symbol)
            {
                if (this.Current?.Groups["symbol"].Value == symbol)
                {
                    this.Position++;
                    return true;
                }

                return false;
            }

            private void Expect(string symbol)
            {
                if (!this.Symbol(symbol))
                {
                    throw new FormatException("Syntax error in the where clause: '" + symbol + "' expected");
                }
            }
        }
    }
}
