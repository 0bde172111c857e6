/*
 * Translates source text with #define constants, var aliases and banks into motor program text.
 * Compile runs a new CmpCompiler per call, and Run drives a fixed order: PopulateAvailable lists
 * the registers the source never mentions, Scan turns characters into CmpToken objects,
 * ScanDefines and ScanVars collect and check declarations, and CompileTokens rewrites the shared
 * tokens list in place. Inside banks each integer literal is moved into a spare register, and that
 * register's assignment line is placed before the program. The assignments dictionary lets equal
 * values in one bank share a register. Run then removes spaces, tabs and NUL markers and
 * normalizes line breaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreNia.Programming
{
    /// <summary>
    /// Keeps per-run state in instance fields, so each compilation needs a new instance; the static
    /// Compile methods create one per call.
    /// </summary>
    public sealed class CmpCompiler
    {
        /// <summary>
        /// Compiles for CmType.Cm1, whose register pool is N1-N25 followed by R1-R25.
        /// </summary>
        public static string Compile(string code) => Compile(code, CmType.Cm1);

        /// <summary>
        /// Null code is treated as empty. A CompileException from the run passes through unchanged;
        /// any other exception is wrapped in one that names only the exception type and carries
        /// position -1.
        /// </summary>
        public static string Compile(string code, CmType type)
        {
            try
            {
                return new CmpCompiler().Run(code ?? string.Empty, type);
            }
            catch (CompileException)
            {
                throw;
            }
            catch (Exception x)
            {
                throw new CompileException("The program couldn't be compiled (" + x.GetType().Name + ").", CompilationError, -1);
            }
        }

        private const string CompilationError = "Compilation Error";
        private const string CompileError = "Compile Error";
        private const string DefineError = "#define Error";
        private const string VarError = "var Error";
        internal const string NoRegistersLeft = "No available parameters to compile code. The code is too large for the motor.";
        /// <summary>
        /// Matches the number inside a U-function call, such as the 5 in u1(5) or the -5 in U2(-5);
        /// the lookbehind keeps "u1(" out of the match, so only the number is replaced.
        /// </summary>
        private const string UFunctionNumber = "(?<=u\\d\\()-?\\d+(?=\\))";

        /// <summary>
        /// #define names with their integer value kept as text, filled by ScanDefines.
        /// </summary>
        private readonly DeclarationList defines = new DeclarationList();
        /// <summary>
        /// var names with the parameter each one stands for, filled by ScanVars.
        /// </summary>
        private readonly DeclarationList vars = new DeclarationList();
        /// <summary>
        /// Token stream built by Scan and then edited in place by CompileTokens.
        /// </summary>
        private List<CmpToken> tokens = new List<CmpToken>();
        /// <summary>
        /// Register names the source does not mention, in the order that FreeRegister hands them
        /// out.
        /// </summary>
        private List<Parameter> available = new List<Parameter>();
        /// <summary>
        /// Maps a register key (the name plus the bank suffix) to the literal it holds, so
        /// RegisterHolding can reuse a register when a value repeats.
        /// </summary>
        private Dictionary<string, int> assignments = new Dictionary<string, int>();
        /// <summary>
        /// Raw input, kept so ScanVars can report a character position.
        /// </summary>
        private string source = string.Empty;

        /// <summary>
        /// PopulateAvailable reads the raw text, so register names inside comments and strings also
        /// keep registers out of the pool.
        /// </summary>
        private string Run(string code, CmType type)
        {
            PopulateAvailable(code, type);
            source = code;
            Scan(code);
            ScanDefines();
            ScanVars();
            // Removes tabs, spaces and NUL markers, then makes line breaks CRLF and collapses
            // repeated breaks. Traced: "a\nb" becomes "a\r\nb", and "a\r\n\r\nb" passes through
            // a\r\n\nb, a\r\r\n\r\nb and a\r\n\r\nb before the last pattern reduces it to a\r\nb.
            return Regex.Replace(
                       Regex.Replace(
                           Regex.Replace(
                               Regex.Replace(
                                   Regex.Replace(
                                       CompileTokens().Replace("\t", "").Replace(" ", "").Replace("\0", "")
                                   , "\\r", "\r\n")
                               , "\\n", "\r\n")
                           , "\\r{2,}", "\r")
                       , "\\n{2,}", "\n")
                   , "(\\r\\n){2,}", "\r\n");
        }

        /// <summary>
        /// Peek returns -1 at the end of input, so a word also ends there. '/', '*', '+' and '-'
        /// also end a word, but Scan checks those separately.
        /// </summary>
        private static bool EndsWord(int c) => c == ',' || c == '\r' || c == '\n' || c == ' ' || c == ';' || c == ':' || c == '=' || c == '>' || c == '<' || c == -1 || c == '!' || c == '\t' || c == '&';

        /// <summary>
        /// Reads one character at a time and keeps index equal to the number of characters
        /// consumed; tokens carry that count as their position. The list always ends with a
        /// Delimiter, and a '\0' one is added when needed, so later passes that look for the end of
        /// a statement find one.
        /// </summary>
        private void Scan(string code)
        {
            tokens = new List<CmpToken>();
            int index = 0;
            using (StringReader reader = new StringReader(code))
            {
                while (reader.Peek() != -1)
                {
                    int peeked;
                    switch (reader.Peek())
                    {
                        // A '/' starts a block comment or a line comment; when neither follows, it
                        // may become a division operator.
                        case '/':
                            Comment c = new Comment();
                            c.Append((char)reader.Read());
                            ++index;
                            // Block comment: reads up to the first run of '*' that is followed by
                            // '/'. Reaching the end of input first raises UnendedComment.
                            if (reader.Peek() == '*')
                            {
                                for (; ; )
                                {
                                    c.Append((char)reader.Read());
                                    ++index;
                                    bool ended = false;
                                    while (reader.Peek() == '*')
                                    {
                                        c.Append((char)reader.Read());
                                        ++index;
                                        if (reader.Peek() == '/')
                                        {
                                            c.Append((char)reader.Read());
                                            c.Index = index;
                                            tokens.Add(c);
                                            ++index;
                                            ended = true;
                                            break;
                                        }
                                    }
                                    if (ended)
                                        break;
                                    if (reader.Peek() == -1)
                                        throw UnendedComment(index);
                                }
                            }
                            else if (reader.Peek() == '/')
                            {
                                // Line comment: the newline is left unread for the Delimiter case,
                                // so it still ends the statement. At the end of input a '\0'
                                // Delimiter is added after the comment.
                                while (reader.Peek() != '\n' && reader.Peek() != -1)
                                {
                                    c.Append((char)reader.Read());
                                    ++index;
                                }
                                if (reader.Peek() != -1)
                                {
                                    c.Index = index;
                                    tokens.Add(c);
                                }
                                else
                                {
                                    c.Index = index;
                                    ++index;
                                    tokens.Add(c);
                                    tokens.Add(new Delimiter('\0', index));
                                }
                            }
                            // When no comment token was added, the lone '/' becomes an Operator,
                            // but only after a token that is neither a Comment nor a Delimiter.
                            // After those, or as the very first character, it adds no token.
                            CmpToken last = tokens.Count == 0 ? null : tokens[tokens.Count - 1];
                            if (last != null && last.GetType() != typeof(Comment) && last.GetType() != typeof(Delimiter))
                            {
                                tokens.Add(new Operator(c.First, index));
                            }
                            break;

                        case ',':
                        case '\r':
                        case '\n':
                        case ';':
                        case ':':
                            tokens.Add(new Delimiter((char)reader.Read(), index));
                            ++index;
                            break;

                        // A tab also becomes a Space token, whose text is a single space.
                        case ' ':
                        case '\t':
                            tokens.Add(new Space(index));
                            reader.Read();
                            ++index;
                            break;

                        case '=':
                            tokens.Add(new EqualsSign(index));
                            reader.Read();
                            ++index;
                            break;

                        case '>':
                            tokens.Add(new GreaterSign(index));
                            reader.Read();
                            ++index;
                            break;

                        case '<':
                            tokens.Add(new LessSign(index));
                            reader.Read();
                            ++index;
                            break;

                        case '!':
                            tokens.Add(new NotSign(index));
                            reader.Read();
                            ++index;
                            break;

                        // The string token keeps both quotes. A line break or the end of input
                        // before the closing quote raises an error. The token's position is the
                        // count after the closing quote.
                        case '"':
                            StringBuilder text = new StringBuilder();
                            text.Append((char)reader.Read());
                            ++index;
                            while (reader.Peek() != '"')
                            {
                                peeked = reader.Peek();
                                if (peeked == '\r' || peeked == '\n' || peeked == -1)
                                    throw new CompileException("Missing closing quotation mark.", CompilationError, index);
                                text.Append((char)reader.Read());
                                ++index;
                            }
                            text.Append((char)reader.Read());
                            ++index;
                            tokens.Add(new StringValue(text.ToString(), index));
                            break;

                        default:
                            // '+', '-' and '*' are always single Operator tokens and also split
                            // words, so n1+5 yields n1, + and 5.
                            if (reader.Peek() != '+' && reader.Peek() != '-' && reader.Peek() != '*')
                            {
                                // A single '&' that is not followed by a second one raises an
                                // error.
                                if (reader.Peek() == '&')
                                {
                                    reader.Read();
                                    ++index;
                                    if (reader.Peek() != '&')
                                        throw new CompileException("Improper use of the \"&&\" operator", CompilationError, index);
                                    tokens.Add(new AndSign(index));
                                    reader.Read();
                                    ++index;
                                    break;
                                }
                                StringBuilder t = new StringBuilder();
                                // Collects a word up to a separator. The word is never empty,
                                // because every separator character is handled by its own case
                                // above.
                                while (!EndsWord(reader.Peek()))
                                {
                                    int next = reader.Peek();
                                    if (next == '/' || next == '*' || next == '-' || next == '+')
                                        break;
                                    t.Append((char)reader.Read());
                                    ++index;
                                }
                                CmpToken token = WordToken(t.ToString(), index);
                                if (token != null)
                                    tokens.Add(token);
                                // A word that runs to the end of input gets the '\0' Delimiter
                                // that ends the last statement.
                                if (reader.Peek() == -1)
                                    tokens.Add(new Delimiter('\0', index));
                                break;
                            }
                            else
                            {
                                tokens.Add(new Operator((char)reader.Read(), index));
                                ++index;
                                break;
                            }
                    }
                }
            }
            // Ensures a final Delimiter, also for empty input, so every statement scan finds an
            // end.
            if (tokens.Count == 0 || tokens[tokens.Count - 1].GetType() != typeof(Delimiter))
                tokens.Add(new Delimiter('\0', index));
        }

        private static CompileException UnendedComment(int at) => new CompileException("Unexpected end of file. Ensure that each comment preceded by /* ends in */.", CompilationError, at);

        /// <summary>
        /// Classifies a word by trying the patterns in order, and the first match wins. Examples:
        /// b1.2 gives BankParameter, n5 gives Parameter, end gives EndParameter, speed gives
        /// UserName, u1(n5) gives Parameter and u1(5) gives UFunction. A non-empty word that
        /// matches nothing raises an error.
        /// </summary>
        private static CmpToken WordToken(string word, int at)
        {
            if (Regex.IsMatch(word, "^[b][0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new BankParameter(word, at);
            if (Regex.IsMatch(word, "^[l][0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new LogicParameter(word, at);
            // One letter, '#' or '~' with optional digits and an optional dot-number suffix,
            // optionally in parentheses, such as n5, r3.2 or (p10).
            if (Regex.IsMatch(word, "^\\(?[a-z#~][0-9]*([.][0-9]+)?\\)?$", RegexOptions.IgnoreCase))
                return new Parameter(word, at);
            if (Regex.IsMatch(word, "^U[1-6]\\([a-z][0-9]+\\)$", RegexOptions.IgnoreCase))
                return new Parameter(word, at);
            if (Regex.IsMatch(word, "^[.][0-9]+$", RegexOptions.IgnoreCase))
                return new Parameter(word, at);
            if (Regex.IsMatch(word, "^[c,j][l][0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new Parameter(word, at);
            if (Regex.IsMatch(word, "^end[0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new EndParameter(word, at);
            if (Regex.IsMatch(word, "^#define$", RegexOptions.IgnoreCase))
                return new Define(at);
            if (Regex.IsMatch(word, "^var$", RegexOptions.IgnoreCase))
                return new VarKeyword(at);
            // Only digits reach this check; a value outside the int range raises an error instead
            // of wrapping.
            if (Regex.IsMatch(word, "^[-]?[0-9]+$", RegexOptions.IgnoreCase))
            {
                if (!int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result))
                    throw new CompileException("\"" + word + "\" is too large a number.", CompilationError, at);
                return new IntegerValue(result, at);
            }
            // Words that start with one of these symbols, or with a bracket optionally followed by
            // l, become Query tokens and are kept as written.
            if (Regex.IsMatch(word, "^[\\$, \\@, \\?, \\}, \\{, \\[, \\], \\(, \\), \\^, \\*, \\|, \\>, \\<, \\!][0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase) || Regex.IsMatch(word, "^[\\[, \\]][l]?[0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new Query(word, at);
            if (Regex.IsMatch(word, "^x[0-9]+$", RegexOptions.IgnoreCase))
                return new LoopStart(word, at);
            if (Regex.IsMatch(word, "^x[0-9]*-$", RegexOptions.IgnoreCase))
                return new LoopEnd(word, at);
            if (Regex.IsMatch(word, "^[a-z,0-9,_]+$", RegexOptions.IgnoreCase))
                return new UserName(word, at);
            if (Regex.IsMatch(word, "\\|"))
            {
                if (Regex.IsMatch(word, "\\|\\|", RegexOptions.IgnoreCase))
                    return new OrStatement(word, at);
                throw new CompileException("Improper use of the \"||\" operator", CompilationError, at);
            }
            // Any other word that starts with U and a digit, such as u1(5), is a U-function call
            // whose number CompileTokens may replace.
            if (Regex.IsMatch(word, "^U\\d(.*)$", RegexOptions.IgnoreCase))
                return new UFunction(word, at);
            if (word.Length != 0)
                throw new CompileException("Unrecognized token: \"" + word + "\"", CompilationError, at);
            return null;
        }

        /// <summary>
        /// Returns the first index at or after index that is neither Space nor Comment, or
        /// tokens.Count if none is left. At then reports the end-of-file error.
        /// </summary>
        private int PastSpacesAndComments(int index)
        {
            if (index >= tokens.Count)
                throw new CompileException("Unexpected end of file.", CompilationError, tokens[index - 1].Index);
            while (tokens[index].GetType() == typeof(Space) || tokens[index].GetType() == typeof(Comment))
            {
                ++index;
                if (index >= tokens.Count)
                    break;
            }
            return index;
        }

        /// <summary>
        /// Bounds-checked token access. Past the end it raises an error at the position of the last
        /// token.
        /// </summary>
        private CmpToken At(int index)
        {
            if (index >= tokens.Count)
                throw new CompileException("Unexpected end of file.", CompilationError, tokens[tokens.Count - 1].Index);
            return tokens[index];
        }

        /// <summary>
        /// Accepts "#define NAME VALUE", where VALUE is an integer optionally preceded by one
        /// Operator token, and the statement must end at a Delimiter. The value is kept as text, so
        /// "#define A -5" stores "-5" and CompileTokens parses it later; a value such as *5 passes
        /// this check but fails that parse.
        /// </summary>
        private void ScanDefines()
        {
            int position = 0;
            while (position < tokens.Count)
            {
                // Matches a Define token; position has already moved past it.
                if (!(tokens[position++].GetType() != typeof(Define)))
                {
                    position = PastSpacesAndComments(position);
                    if (At(position).GetType() != typeof(UserName))
                        throw new CompileException("Second statement incorrect. Must be a user defined name consisting of a-z and/or _.", DefineError, At(position).Index);
                    string name = tokens[position++].Text;
                    position = PastSpacesAndComments(position);
                    string value = string.Empty;
                    CmpToken token = At(position);
                    // An Operator prefix is copied as its text, so '+', '*' and '/' are accepted
                    // here as well as '-'.
                    if (token.GetType() == typeof(Operator))
                    {
                        value = value + tokens[position++].Text;
                        if ((token = At(position)).GetType() != typeof(IntegerValue))
                            throw new CompileException("Third statement incorrect", DefineError, token.Index);
                        value += tokens[position++].Text;
                    }
                    else if (token.GetType() == typeof(IntegerValue))
                    {
                        value = tokens[position++].Text;
                    }
                    else
                        throw new CompileException("Third statement incorrect", DefineError, token.Index);
                    position = PastSpacesAndComments(position);
                    if (At(position).GetType() != typeof(Delimiter))
                        throw new CompileException("Incorrect #define statement", DefineError, At(position).Index);
                    // The recorded position is the token index of the ending Delimiter. Names are
                    // compared case-sensitively, so A and a are separate defines.
                    if (!defines.Add(name, value, position))
                        throw new CompileException("\"" + name + "\"#define statement already used.", CompilationError, tokens[position].Index);
                }
            }
            // A define is read-only: any token with the same text whose next non-Space token is
            // '=' is rejected, for example "A = 3" after "#define A 5".
            foreach (Declaration declaration in defines.Items)
            {
                for (int index = 0; index < tokens.Count; ++index)
                {
                    CmpToken token = tokens[index];
                    if (!(token.Text != declaration.Name))
                    {
                        CmpToken notSpace = NextNotSpace(index);
                        if (notSpace != null && notSpace.GetType() == typeof(EqualsSign))
                            throw new CompileException(token.Text + " is readonly (#define).", CompilationError, token.Index);
                    }
                }
            }
        }

        private CmpToken NextNotSpace(int index)
        {
            for (int next = index + 1; next < tokens.Count; ++next)
            {
                if (tokens[next].GetType() != typeof(Space))
                    return tokens[next];
            }
            return null;
        }

        /// <summary>
        /// Accepts "var NAME PARAMETER" ending at a Delimiter. The target must be a plain Parameter
        /// token, so bank, logic and end words are refused.
        /// </summary>
        private void ScanVars()
        {
            int position = 0;
            while (position < tokens.Count)
            {
                if (!(tokens[position++].GetType() != typeof(VarKeyword)))
                {
                    position = PastSpacesAndComments(position);
                    if (At(position).GetType() != typeof(UserName))
                        throw new CompileException("Second statement incorrect. Must be a user defined name consisting of a-z and/or _.", VarError, At(position).Index);
                    string name = tokens[position++].Text;
                    position = PastSpacesAndComments(position);
                    if (At(position).GetType() != typeof(Parameter))
                        throw new CompileException("Third statement incorrect. Must be a CML parameter", VarError, At(position).Index);
                    string parameter = tokens[position++].Text;
                    position = PastSpacesAndComments(position);
                    if (At(position).GetType() != typeof(Delimiter))
                        throw new CompileException("Incorrect var statement", VarError, At(position).Index);
                    if (!vars.Add(name, parameter, position))
                        throw new CompileException("\"" + name + "\" var statement already used.", VarError, tokens[position].Index);
                }
            }
            // Joins the text of all non-comment tokens outside banks. A bank runs from a
            // bank-start token through the next EndParameter.
            StringBuilder stringBuilder = new StringBuilder();
            bool inBank = false;
            for (int index = 0; index < tokens.Count; ++index)
            {
                CmpToken token = tokens[index];
                if (!(token.GetType() == typeof(Comment)))
                {
                    // The bank flag is set before appending and cleared after, so both boundary
                    // tokens are left out of the joined text.
                    if (IsBankStart(tokens, index))
                        inBank = true;
                    if (!inBank)
                        stringBuilder.Append(token.Text);
                    if (token.GetType() == typeof(EndParameter))
                        inBank = false;
                }
            }
            foreach (Declaration declaration in vars.Items)
            {
                // Raises an error when '=' followed by optional spaces and the var name appears in
                // that out-of-bank text, matching case-insensitively. The reported position is the
                // first occurrence of the matched text in the raw source.
                Match match = Regex.Match(stringBuilder.ToString(), string.Format(CultureInfo.InvariantCulture, "=[ \t]*{0}", declaration.Name), RegexOptions.IgnoreCase);
                if (match.Value != string.Empty)
                    throw new CompileException("var definition \"" + declaration.Name + "\" can only be assigned a value outside a bank.", CompilationError, source.IndexOf(match.Value, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Rewrites the token list in passes. It takes registers the code uses out of the pool,
        /// deletes declarations and comments while substituting names, and moves in-bank literals
        /// into registers. It then places the register assignments first and joins all token text.
        /// </summary>
        private string CompileTokens()
        {
            foreach (CmpToken token in tokens)
            {
                if (!(token.GetType() != typeof(Parameter)))
                {
                    for (int index = 0; index < available.Count; ++index)
                    {
                        // The token text is used as an unanchored regex, so n1 also matches N10 or
                        // N15; the first match in pool order is removed, at most one per token.
                        if (Regex.IsMatch(available[index].Text, token.Text, RegexOptions.IgnoreCase))
                        {
                            available.RemoveAt(index);
                            break;
                        }
                    }
                }
            }
            int position = 0;
            while (position < tokens.Count)
            {
                Type type = tokens[position].GetType();
                // Deletes each declaration through its ending Delimiter, which ScanDefines and
                // ScanVars have already confirmed exists.
                if (type == typeof(VarKeyword) || type == typeof(Define))
                {
                    while (tokens[position].GetType() != typeof(Delimiter))
                        tokens.RemoveAt(position);
                    tokens.RemoveAt(position);
                }
                else if (type == typeof(UserName))
                {
                    string name = tokens[position].Text;
                    Declaration define = defines.Items.FirstOrDefault(d => d.Name == name);
                    if (define != null)
                    {
                        // A define name becomes its integer value, so inside a bank it is then
                        // moved into a register like any other literal. Defines are checked before
                        // vars, so a define wins when both share a name.
                        tokens[position] = new IntegerValue(int.Parse(define.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), define.Index);
                    }
                    else
                    {
                        // A var name becomes its parameter text. A name that matches neither stays
                        // a UserName and is rejected below.
                        Declaration variable = vars.Items.FirstOrDefault(d => d.Name == name);
                        if (variable != null)
                            tokens[position] = new Parameter(variable.Value, variable.Index);
                    }
                    ++position;
                }
                else if (type == typeof(Comment))
                    tokens.RemoveAt(position);
                else
                    ++position;
            }
            position = 0;
            int newIndex = 0;
            bool inBank = false;
            int motorBank = 0;
            List<CmpToken> assigned = new List<CmpToken>();
            assignments = new Dictionary<string, int>();
            for (; position < tokens.Count; ++position)
            {
                if (IsBankStart(tokens, position))
                {
                    string[] parts = tokens[position].Text.Split('.');
                    // The number after the first '.' is the bank number: b3.2 gives 2 and b3 gives
                    // 1.
                    motorBank = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int result) ? result : 1;
                    inBank = true;
                }
                else if (tokens[position].GetType() == typeof(EndParameter))
                    inBank = false;
                CmpToken previous = PreviousNotSpace(position);
                // A '-' right after '=', '<' or '>' (spaces allowed between them) is a sign, not
                // subtraction, so n5=-300 yields -300.
                bool negative = tokens[position].Text == "-" && previous != null && (previous.GetType() == typeof(EqualsSign) || previous.GetType() == typeof(LessSign) || previous.GetType() == typeof(GreaterSign));
                if (inBank && (negative || tokens[position].GetType() == typeof(IntegerValue)))
                {
                    string sign = string.Empty;
                    // Removing the sign token shifts the number to position, and its replacement
                    // keeps the loop index valid. A sign without digits after it, as in =-n5,
                    // raises the bank error.
                    if (tokens[position].GetType() == typeof(Operator))
                    {
                        sign = tokens[position].Text;
                        tokens.RemoveAt(position);
                    }
                    if (position >= tokens.Count || !int.TryParse(sign + tokens[position].Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result))
                        throw new CompileException("Invalid operator use within a bank.", CompileError, position < tokens.Count ? tokens[position].Index : -1);
                    // The literal is replaced by a register name carrying the bank suffix: 300 in
                    // bank 2 becomes N1.2 when N1 is the first free pool entry.
                    tokens[position] = new Parameter(RegisterFor(result, motorBank, assigned, ref newIndex), position);
                }
                else if (inBank && tokens[position].GetType() == typeof(UFunction) && Regex.IsMatch(tokens[position].Text, UFunctionNumber, RegexOptions.IgnoreCase))
                {
                    // Only the number inside the parentheses is replaced, so u1(5) in bank 1
                    // becomes u1(N1.1) when N1 is free.
                    if (!int.TryParse(Regex.Match(tokens[position].Text, UFunctionNumber, RegexOptions.IgnoreCase).Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result))
                        throw new CompileException("Invalid U-function use within a bank.", CompileError, tokens[position].Index);
                    string replacement = RegisterFor(result, motorBank, assigned, ref newIndex);
                    string input = Regex.Replace(tokens[position].Text, UFunctionNumber, replacement, RegexOptions.IgnoreCase);
                    tokens[position] = new UFunction(input, position);
                }
                // Inside a bank, a run of adjacent newline Delimiter tokens is cut down to its
                // last one.
                if (inBank && tokens[position].Text == "\n" && position < tokens.Count - 1)
                {
                    while (position + 1 < tokens.Count && tokens[position + 1].Text == "\n")
                        tokens.RemoveAt(position);
                }
            }
            // Each claimed register adds one REGISTER=VALUE line, such as N1.2=-300. These lines
            // and a closing '\r' go before the program.
            assigned.Add(new Delimiter('\r', newIndex));
            tokens.InsertRange(0, assigned);
            // Any UserName still present after substitution was never declared.
            foreach (CmpToken token in tokens)
            {
                if (token.GetType() == typeof(UserName))
                    throw new CompileException("Unknown variable \"" + token.Text + "\".", CompilationError, token.Index);
            }
            StringBuilder stringBuilder = new StringBuilder();
            foreach (CmpToken token in tokens)
                stringBuilder.Append(token.Text);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the register that already holds value in this bank; otherwise it claims a free
        /// register and queues its assignment tokens, and newIndex advances by four for each claim.
        /// Repeating 300 in bank 2 reuses one register, while 300 in bank 1 gets its own key.
        /// </summary>
        private string RegisterFor(int value, int motorBank, List<CmpToken> assigned, ref int newIndex)
        {
            string text;
            if ((text = RegisterHolding(value, motorBank)) != null)
                return text;
            string freeRegister = FreeRegister(motorBank);
            assignments.Add(freeRegister, value);
            assigned.Add(new Parameter(freeRegister, newIndex++));
            assigned.Add(new EqualsSign(newIndex++));
            assigned.Add(new IntegerValue(value, newIndex++));
            assigned.Add(new Delimiter('\r', newIndex++));
            return freeRegister;
        }

        /// <summary>
        /// Takes the first pool entry whose name plus this bank's suffix is still unclaimed, so
        /// N1.1 and N1.2 can both be in use. When no entry is left it raises NoRegistersLeft.
        /// </summary>
        private string FreeRegister(int motorBank)
        {
            // Bank 0, as from b1.0, gets no suffix.
            string suffix = motorBank == 0 ? string.Empty : "." + motorBank.ToString(CultureInfo.InvariantCulture);
            foreach (Parameter parameter in available)
            {
                if (!assignments.ContainsKey(parameter.Text + suffix))
                    return parameter.Text + suffix;
            }
            throw new CompileException(NoRegistersLeft, CompileError, -1);
        }

        /// <summary>
        /// Requires both the value and a key that ends in the dot-number suffix. Because
        /// RegisterFor checks here before claiming, at most one key per bank holds a given value.
        /// </summary>
        private string RegisterHolding(int value, int id)
        {
            foreach (KeyValuePair<string, int> assignment in assignments)
            {
                if (assignment.Value == value && assignment.Key.EndsWith("." + id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    return assignment.Key;
            }
            return null;
        }

        /// <summary>
        /// Steps backward past Space tokens only.
        /// </summary>
        private CmpToken PreviousNotSpace(int index)
        {
            while (index-- > 0)
            {
                if (tokens[index].GetType() != typeof(Space))
                    return tokens[index];
            }
            return null;
        }

        /// <summary>
        /// Bank and logic parameter words start a bank unless their text contains "100".
        /// </summary>
        private static bool IsBankStart(List<CmpToken> list, int index)
        {
            Type type = list[index].GetType();
            return (type == typeof(BankParameter) || type == typeof(LogicParameter)) && !list[index].Text.Contains("100");
        }

        /// <summary>
        /// Builds the register pool from the raw source, leaving out each name that appears
        /// anywhere in it. Matching is case-insensitive and unanchored, so a use of n12 also keeps
        /// N1 out.
        /// </summary>
        private void PopulateAvailable(string code, CmType type)
        {
            available = new List<Parameter>();
            // Pool order is N1-N25 then R1-R25, so FreeRegister uses N registers first.
            if (type == CmType.Cm1)
            {
                for (int index = 1; index <= 25; ++index)
                {
                    if (!Regex.IsMatch(code, "n" + index.ToString() + "(\\.[0-9]+)?", RegexOptions.IgnoreCase))
                        available.Add(new Parameter("N" + index.ToString(), -1));
                }
                for (int index = 1; index <= 25; ++index)
                {
                    if (!Regex.IsMatch(code, "r" + index.ToString() + "(\\.[0-9]+)?", RegexOptions.IgnoreCase))
                        available.Add(new Parameter("R" + index.ToString(), -1));
                }
            }
            else
            {
                // Other types draw from P1-P200.
                for (int index = 1; index <= 200; ++index)
                {
                    if (!Regex.IsMatch(code, "p" + index.ToString() + "(\\.[0-9]+)?", RegexOptions.IgnoreCase))
                        available.Add(new Parameter("P" + index.ToString(), -1));
                }
            }
        }
    }
}
