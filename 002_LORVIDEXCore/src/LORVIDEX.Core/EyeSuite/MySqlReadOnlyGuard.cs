using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// Decides whether a statement the MySQL client is about to send is a plain read.
    ///
    /// This is a tokenizer, not a grep: it walks the statement character by character, knows
    /// comments, strings and quoted names, and refuses what it does not recognise (variable
    /// assignment, backslash escapes, executable comments, non-ASCII characters outside string
    /// literals). It is deliberately stricter than "starts with SELECT".
    /// </summary>
    public static class MySqlReadOnlyGuard
    {
        /// <summary>
        /// The words a read may start with.
        /// </summary>
        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "SELECT", "SHOW", "DESCRIBE", "DESC", "EXPLAIN",
        };

        /// <summary>
        /// Words refused anywhere in a read: writing into variables or files, locking, waiting and
        /// reading files on the server.
        /// </summary>
        private static readonly HashSet<string> RefusedWords = new HashSet<string>(StringComparer.Ordinal)
        {
            // SELECT ... INTO: "INTO @v" in a select list and "INTO OUTFILE"/"INTO DUMPFILE".
            "INTO", "OUTFILE", "DUMPFILE",
            "ANALYZE",
            "LOCK", "HIGH_PRIORITY",
            "SLEEP", "BENCHMARK", "GET_LOCK", "RELEASE_LOCK", "RELEASE_ALL_LOCKS", "LOAD_FILE",
            "MASTER_POS_WAIT", "SOURCE_POS_WAIT", "MASTER_GTID_WAIT",
            "WAIT_FOR_EXECUTED_GTID_SET", "WAIT_UNTIL_SQL_THREAD_AFTER_GTIDS",
        };

        /// <summary>
        /// The only function calls allowed. Every other call is refused, user-defined functions
        /// above all.
        /// </summary>
        private static readonly HashSet<string> AllowedFunctions = new HashSet<string>(StringComparer.Ordinal)
        {
            "COUNT", "LENGTH", "MAX", "MIN", "VERSION",
        };

        /// <summary>
        /// Words that start a write. Refused wherever they appear as a plain word; followed by "("
        /// they are function calls, which the allowed list refuses.
        /// </summary>
        private static readonly HashSet<string> WriteStatementWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "INSERT", "UPDATE", "DELETE", "REPLACE",
        };

        public static void EnsureReadOnly(string sql)
        {
            if (!IsReadOnly(sql, out string reason))
                throw new MySqlReadOnlyViolationException("Refused to send a statement that is not a plain read: " + reason);
        }

        public static bool IsReadOnly(string sql, out string reason)
        {
            List<Token> tokens;
            if (!Tokenize(sql ?? string.Empty, out tokens, out reason))
                return false;

            if (tokens.Count == 0)
            {
                reason = "the statement is empty";
                return false;
            }

            // Only a semicolon as the very last token is allowed. A semicolon anywhere
            // else means more than one statement.
            int end = tokens.Count;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Kind == TokenKind.Symbol && tokens[i].Text == ";")
                {
                    if (i != tokens.Count - 1)
                    {
                        reason = "it holds more than one statement";
                        return false;
                    }
                    end = i;
                }
            }
            if (end == 0)
            {
                reason = "the statement is empty";
                return false;
            }

            if (tokens[0].Kind != TokenKind.Word || !StatementWords.Contains(tokens[0].Upper))
            {
                reason = "only SELECT, SHOW, DESCRIBE and EXPLAIN are allowed";
                return false;
            }

            // A quoted token directly followed by "(" is a function call with a quoted name.
            for (int i = 0; i + 1 < end; i++)
            {
                if (tokens[i].Kind == TokenKind.Quoted &&
                    tokens[i + 1].Kind == TokenKind.Symbol && tokens[i + 1].Text == "(")
                {
                    reason = "a quoted name used as a function call is not allowed";
                    return false;
                }
            }

            for (int i = 1; i < end; i++)
            {
                Token token = tokens[i];

                // ":=" sets a variable; the two characters have to be adjacent.
                if (token.Kind == TokenKind.Symbol && token.Text == ":" &&
                    i + 1 < end && tokens[i + 1].Kind == TokenKind.Symbol &&
                    tokens[i + 1].Text == "=" && tokens[i + 1].Start == token.End)
                {
                    reason = "variable assignment (:=) is not allowed in a read";
                    return false;
                }

                if (token.Kind != TokenKind.Word) continue;

                bool call = i + 1 < end && tokens[i + 1].Kind == TokenKind.Symbol && tokens[i + 1].Text == "(";
                if (IsQualifiedName(tokens, i))
                {
                    // A qualified call names a stored function, which could do anything.
                    if (call)
                    {
                        reason = "calls to stored functions (" + tokens[i - 2].Text + "." + token.Text + ") are not allowed";
                        return false;
                    }
                    // In any other position a qualified name is a column or a table.
                    continue;
                }

                if (RefusedWords.Contains(token.Upper))
                {
                    reason = token.Upper + " is not allowed in a read";
                    return false;
                }

                if (token.Upper == "FOR" && i + 1 < end && tokens[i + 1].Kind == TokenKind.Word)
                {
                    if (tokens[i + 1].Upper == "UPDATE" || tokens[i + 1].Upper == "SHARE")
                    {
                        reason = "locking reads (FOR " + tokens[i + 1].Upper + ") are not allowed";
                        return false;
                    }
                }

                if (WriteStatementWords.Contains(token.Upper) && !call)
                {
                    reason = token.Upper + " is not allowed in a read";
                    return false;
                }

                // A call is a word followed directly by "("; a number before "(" is not one.
                if (call && IsAllDigits(token.Text)) continue;
                if (call && !AllowedFunctions.Contains(token.Upper) && !KeywordsBeforeParenthesis.Contains(token.Upper))
                {
                    reason = "the function " + token.Upper + "() is not on the allowed list (" +
                        string.Join(", ", AllowedFunctions) + ")";
                    return false;
                }
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Whether the word at <paramref name="index"/> is the right-hand side of
        /// <![CDATA[`a`.`b`]]> or a.b.
        /// </summary>
        private static bool IsQualifiedName(List<Token> tokens, int index)
        {
            if (index < 2) return false;
            Token separator = tokens[index - 1];
            Token qualifier = tokens[index - 2];
            if (separator.Kind != TokenKind.Symbol || separator.Text != ".")
                return false;
            // The qualifier is a backtick-quoted name or a word that does not start with a digit.
            if (qualifier.Kind == TokenKind.Quoted)
                return qualifier.Text.Length > 0 && qualifier.Text[0] == '`';
            return qualifier.Kind == TokenKind.Word && qualifier.Text.Length > 0 && (qualifier.Text[0] < '0' || qualifier.Text[0] > '9');
        }

        private struct Token
        {
            internal TokenKind Kind;
            internal string Text;
            internal string Upper;
            internal int Start;
            internal int End;
        }

        private enum TokenKind
        {
            Word,
            Quoted,
            Symbol,
        }

        private const string NonAsciiReason =
            "non-ASCII characters are only allowed inside quoted string literals ('...')";

        private const string ControlReason =
            "control characters (other than tab, CR and LF) are only allowed inside quoted string literals";

        private static bool Tokenize(string sql, out List<Token> tokens, out string reason)
        {
            tokens = new List<Token>();
            reason = null;
            int i = 0;
            int length = sql.Length;

            while (i < length)
            {
                char c = sql[i];

                if (IsControl(c))
                {
                    reason = ControlReason;
                    return false;
                }

                if (IsSpace(c))
                {
                    i++;
                    continue;
                }

                // # comment, or the double-dash comment ("-- " or "--" at end of line). Skipped,
                // but its characters are checked like those of a quoted name.
                if (c == '#' || (c == '-' && i + 1 < length && sql[i + 1] == '-' &&
                                 (i + 2 == length || IsSpaceOrControl(sql[i + 2]))))
                {
                    int start = i;
                    while (i < length && sql[i] != '\n') i++;
                    if (!CheckCharacters(sql, start, i, out reason)) return false;
                    continue;
                }

                if (c == '/' && i + 1 < length && sql[i + 1] == '*')
                {
                    if ((i + 2 < length && sql[i + 2] == '!') || (i + 3 < length && sql[i + 2] == 'M' && sql[i + 3] == '!'))
                    {
                        reason = "executable comments (/*! … */) are not allowed";
                        return false;
                    }
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        reason = "a comment is not closed";
                        return false;
                    }
                    if (!CheckCharacters(sql, i, end, out reason)) return false;
                    i = end + 2;
                    continue;
                }

                if (c == '\'' || c == '"' || c == '`')
                {
                    int start = i;
                    if (!SkipQuoted(sql, ref i, out reason))
                        return false;
                    if (c == '`' && !CheckCharacters(sql, start, i, out reason))
                        return false;
                    tokens.Add(new Token { Kind = TokenKind.Quoted, Text = sql.Substring(start, i - start), Start = start, End = i });
                    continue;
                }

                if (c >= 128)
                {
                    reason = NonAsciiReason;
                    return false;
                }

                if (IsWordChar(c))
                {
                    int start = i;
                    while (i < length && IsWordChar(sql[i])) i++;
                    string text = sql.Substring(start, i - start);
                    tokens.Add(new Token { Kind = TokenKind.Word, Text = text, Upper = text.ToUpperInvariant(), Start = start, End = i });
                    continue;
                }

                tokens.Add(new Token { Kind = TokenKind.Symbol, Text = c.ToString(), Start = i, End = i + 1 });
                i++;
            }

            return true;
        }

        /// <summary>
        /// Skips a quoted string or name starting at <paramref name="i"/> (which holds the quote).
        /// A doubled quote stays inside. A backslash outside backticks is refused, because its
        /// meaning depends on the server's sql_mode.
        /// </summary>
        private static bool SkipQuoted(string sql, ref int i, out string reason)
        {
            char quote = sql[i];
            i = i + 1;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\\' && quote != '`')
                {
                    reason = "a backslash inside quoted text is not allowed (its meaning depends on the server's sql_mode)";
                    return false;
                }
                if (c == quote)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == quote)
                    {
                        i = i + 2;
                        continue;
                    }
                    i = i + 1;
                    reason = null;
                    return true;
                }
                i = i + 1;
            }
            reason = "a quoted string or name is not closed";
            return false;
        }

        /// <summary>
        /// Space, tab, LF, CR, form feed and vertical tab.
        /// </summary>
        private static bool IsSpace(char c) =>
            c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == '\v';

        private static bool IsSpaceOrControl(char c) => c <= ' ';

        /// <summary>
        /// Applies to characters inside comments and inside backtick names; only quoted string
        /// literals may hold the rest of the alphabet.
        /// </summary>
        private static bool CheckCharacters(string sql, int start, int end, out string reason)
        {
            for (int i = start; i < end && i < sql.Length; i++)
            {
                if (sql[i] >= 128)
                {
                    reason = NonAsciiReason;
                    return false;
                }
                if (IsControl(sql[i]))
                {
                    reason = ControlReason;
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// DEL (0x7F) counts as a control character; so does every C0 control except tab, CR and LF,
        /// which are whitespace and fine in a statement.
        /// </summary>
        private static bool IsControl(char c) =>
            (c < ' ' && c != '\t' && c != '\r' && c != '\n') || c == 0x7F;

        private static bool IsAllDigits(string text)
        {
            foreach (char c in text)
            {
                if (c < '0' || c > '9') return false;
            }
            return text.Length > 0;
        }

        private static bool IsWordChar(char c) =>
            (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
            (c >= '0' && c <= '9') || c == '_' || c == '$';

        /// <summary>
        /// Words that may legally be followed directly by "(" in a read, so must not be refused
        /// as function calls.
        /// </summary>
        private static readonly HashSet<string> KeywordsBeforeParenthesis = new HashSet<string>(StringComparer.Ordinal)
        {
            "SELECT", "FROM", "JOIN", "ON", "WHERE", "AND", "OR", "NOT", "IN",
            "EXISTS", "HAVING", "BY",
        };
    }
}
