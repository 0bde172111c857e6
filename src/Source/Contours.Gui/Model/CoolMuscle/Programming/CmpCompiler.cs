using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreNia.Programming
{
    public sealed class CmpCompiler
    {
        public static string Compile(string code) => Compile(code, CmType.Cm1);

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
        private const string UFunctionNumber = "(?<=u\\d\\()-?\\d+(?=\\))";

        private readonly DeclarationList defines = new DeclarationList();
        private readonly DeclarationList vars = new DeclarationList();
        private List<CmpToken> tokens = new List<CmpToken>();
        private List<Parameter> available = new List<Parameter>();
        private Dictionary<string, int> assignments = new Dictionary<string, int>();
        private string source = string.Empty;

        private string Run(string code, CmType type)
        {
            PopulateAvailable(code, type);
            source = code;
            Scan(code);
            ScanDefines();
            ScanVars();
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

        private static bool EndsWord(int c) => c == ',' || c == '\r' || c == '\n' || c == ' ' || c == ';' || c == ':' || c == '=' || c == '>' || c == '<' || c == -1 || c == '!' || c == '\t' || c == '&';

        private void Scan(string code)
        {
            tokens = new List<CmpToken>();
            int index = 0;
            using (StringReader reader = new StringReader(code))
            {
                while (reader.Peek() != -1)
                {
                    int j;
                    switch (reader.Peek())
                    {
                        case '/':
                            Comment c = new Comment();
                            c.Append((char)reader.Read());
                            ++index;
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

                        case '"':
                            StringBuilder text = new StringBuilder();
                            text.Append((char)reader.Read());
                            ++index;
                            while (reader.Peek() != '"')
                            {
                                j = reader.Peek();
                                if (j == '\r' || j == '\n' || j == -1)
                                    throw new CompileException("Missing closing quotation mark.", CompilationError, index);
                                text.Append((char)reader.Read());
                                ++index;
                            }
                            text.Append((char)reader.Read());
                            ++index;
                            tokens.Add(new StringValue(text.ToString(), index));
                            break;

                        default:
                            if (reader.Peek() != '+' && reader.Peek() != '-' && reader.Peek() != '*')
                            {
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
            if (tokens.Count == 0 || tokens[tokens.Count - 1].GetType() != typeof(Delimiter))
                tokens.Add(new Delimiter('\0', index));
        }

        private static CompileException UnendedComment(int at) => new CompileException("Unexpected end of file. Ensure that each comment preceded by /* ends in */.", CompilationError, at);

        private static CmpToken WordToken(string word, int at)
        {
            if (Regex.IsMatch(word, "^[b][0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new BankParameter(word, at);
            if (Regex.IsMatch(word, "^[l][0-9]*([.][0-9]+)?$", RegexOptions.IgnoreCase))
                return new LogicParameter(word, at);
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
            if (Regex.IsMatch(word, "^[-]?[0-9]+$", RegexOptions.IgnoreCase))
            {
                if (!int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result))
                    throw new CompileException("\"" + word + "\" is too large a number.", CompilationError, at);
                return new IntegerValue(result, at);
            }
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
            if (Regex.IsMatch(word, "^U\\d(.*)$", RegexOptions.IgnoreCase))
                return new UFunction(word, at);
            if (word.Length != 0)
                throw new CompileException("Unrecognized token: \"" + word + "\"", CompilationError, at);
            return null;
        }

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

        private CmpToken At(int index)
        {
            if (index >= tokens.Count)
                throw new CompileException("Unexpected end of file.", CompilationError, tokens[tokens.Count - 1].Index);
            return tokens[index];
        }

        private void ScanDefines()
        {
            int index2 = 0;
            while (index2 < tokens.Count)
            {
                if (!(tokens[index2++].GetType() != typeof(Define)))
                {
                    index2 = PastSpacesAndComments(index2);
                    if (At(index2).GetType() != typeof(UserName))
                        throw new CompileException("Second statement incorrect. Must be a user defined name consisting of a-z and/or _.", DefineError, At(index2).Index);
                    string text = tokens[index2++].Text;
                    index2 = PastSpacesAndComments(index2);
                    string str = string.Empty;
                    CmpToken token = At(index2);
                    if (token.GetType() == typeof(Operator))
                    {
                        str = str + tokens[index2++].Text;
                        if ((token = At(index2)).GetType() != typeof(IntegerValue))
                            throw new CompileException("Third statement incorrect", DefineError, token.Index);
                        str += tokens[index2++].Text;
                    }
                    else if (token.GetType() == typeof(IntegerValue))
                    {
                        str = tokens[index2++].Text;
                    }
                    else
                        throw new CompileException("Third statement incorrect", DefineError, token.Index);
                    index2 = PastSpacesAndComments(index2);
                    if (At(index2).GetType() != typeof(Delimiter))
                        throw new CompileException("Incorrect #define statement", DefineError, At(index2).Index);
                    if (!defines.Add(text, str, index2))
                        throw new CompileException("\"" + text + "\"#define statement already used.", CompilationError, tokens[index2].Index);
                }
            }
            foreach (Declaration declaration in defines.Items)
            {
                for (int index = 0; index < tokens.Count; ++index)
                {
                    CmpToken token1 = tokens[index];
                    if (!(token1.Text != declaration.Name))
                    {
                        CmpToken notSpace = NextNotSpace(index);
                        if (notSpace != null && notSpace.GetType() == typeof(EqualsSign))
                            throw new CompileException(token1.Text + " is readonly (#define).", CompilationError, token1.Index);
                    }
                }
            }
        }

        private CmpToken NextNotSpace(int index)
        {
            for (int index1 = index + 1; index1 < tokens.Count; ++index1)
            {
                if (tokens[index1].GetType() != typeof(Space))
                    return tokens[index1];
            }
            return null;
        }

        private void ScanVars()
        {
            int index1 = 0;
            while (index1 < tokens.Count)
            {
                if (!(tokens[index1++].GetType() != typeof(VarKeyword)))
                {
                    index1 = PastSpacesAndComments(index1);
                    if (At(index1).GetType() != typeof(UserName))
                        throw new CompileException("Second statement incorrect. Must be a user defined name consisting of a-z and/or _.", VarError, At(index1).Index);
                    string text = tokens[index1++].Text;
                    index1 = PastSpacesAndComments(index1);
                    if (At(index1).GetType() != typeof(Parameter))
                        throw new CompileException("Third statement incorrect. Must be a CML parameter", VarError, At(index1).Index);
                    string str = tokens[index1++].Text;
                    index1 = PastSpacesAndComments(index1);
                    if (At(index1).GetType() != typeof(Delimiter))
                        throw new CompileException("Incorrect var statement", VarError, At(index1).Index);
                    if (!vars.Add(text, str, index1))
                        throw new CompileException("\"" + text + "\" var statement already used.", VarError, tokens[index1].Index);
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            bool flag = false;
            for (int index2 = 0; index2 < tokens.Count; ++index2)
            {
                CmpToken token = tokens[index2];
                if (!(token.GetType() == typeof(Comment)))
                {
                    if (IsBankStart(tokens, index2))
                        flag = true;
                    if (!flag)
                        stringBuilder.Append(token.Text);
                    if (token.GetType() == typeof(EndParameter))
                        flag = false;
                }
            }
            foreach (Declaration declaration in vars.Items)
            {
                Match match = Regex.Match(stringBuilder.ToString(), string.Format(CultureInfo.InvariantCulture, "=[ \t]*{0}", (object)declaration.Name), RegexOptions.IgnoreCase);
                if (match.Value != string.Empty)
                    throw new CompileException("var definition \"" + declaration.Name + "\" can only be assigned a value outside a bank.", CompilationError, source.IndexOf(match.Value, StringComparison.Ordinal));
            }
        }

        private string CompileTokens()
        {
            foreach (CmpToken token in tokens)
            {
                if (!(token.GetType() != typeof(Parameter)))
                {
                    for (int index = 0; index < available.Count; ++index)
                    {
                        if (Regex.IsMatch(available[index].Text, token.Text, RegexOptions.IgnoreCase))
                        {
                            available.RemoveAt(index);
                            break;
                        }
                    }
                }
            }
            int index1 = 0;
            while (index1 < tokens.Count)
            {
                Type type = tokens[index1].GetType();
                if (type == typeof(VarKeyword) || type == typeof(Define))
                {
                    while (tokens[index1].GetType() != typeof(Delimiter))
                        tokens.RemoveAt(index1);
                    tokens.RemoveAt(index1);
                }
                else if (type == typeof(UserName))
                {
                    string name = tokens[index1].Text;
                    Declaration declaration1 = defines.Items.FirstOrDefault(d => d.Name == name);
                    if (declaration1 != null)
                    {
                        tokens[index1] = new IntegerValue(int.Parse(declaration1.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), declaration1.Index);
                    }
                    else
                    {
                        Declaration declaration2 = vars.Items.FirstOrDefault(d => d.Name == name);
                        if (declaration2 != null)
                            tokens[index1] = new Parameter(declaration2.Value, declaration2.Index);
                    }
                    ++index1;
                }
                else if (type == typeof(Comment))
                    tokens.RemoveAt(index1);
                else
                    ++index1;
            }
            index1 = 0;
            int newIndex = 0;
            bool flag = false;
            int motorBank = 0;
            List<CmpToken> assigned = new List<CmpToken>();
            assignments = new Dictionary<string, int>();
            for (; index1 < tokens.Count; ++index1)
            {
                if (IsBankStart(tokens, index1))
                {
                    string[] strArray = tokens[index1].Text.Split('.');
                    motorBank = strArray.Length > 1 && int.TryParse(strArray[1], NumberStyles.None, CultureInfo.InvariantCulture, out int result) ? result : 1;
                    flag = true;
                }
                else if (tokens[index1].GetType() == typeof(EndParameter))
                    flag = false;
                CmpToken cmpToken = PreviousNotSpace(index1);
                bool value = tokens[index1].Text == "-" && cmpToken != null && (cmpToken.GetType() == typeof(EqualsSign) || cmpToken.GetType() == typeof(LessSign) || cmpToken.GetType() == typeof(GreaterSign));
                if (flag && (value || tokens[index1].GetType() == typeof(IntegerValue)))
                {
                    string text = string.Empty;
                    if (tokens[index1].GetType() == typeof(Operator))
                    {
                        text = tokens[index1].Text;
                        tokens.RemoveAt(index1);
                    }
                    if (index1 >= tokens.Count || !int.TryParse(text + tokens[index1].Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result))
                        throw new CompileException("Invalid operator use within a bank.", CompileError, index1 < tokens.Count ? tokens[index1].Index : -1);
                    tokens[index1] = new Parameter(RegisterFor(result, motorBank, assigned, ref newIndex), index1);
                }
                else if (flag && tokens[index1].GetType() == typeof(UFunction) && Regex.IsMatch(tokens[index1].Text, UFunctionNumber, RegexOptions.IgnoreCase))
                {
                    if (!int.TryParse(Regex.Match(tokens[index1].Text, UFunctionNumber, RegexOptions.IgnoreCase).Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result))
                        throw new CompileException("Invalid U-function use within a bank.", CompileError, tokens[index1].Index);
                    string replacement = RegisterFor(result, motorBank, assigned, ref newIndex);
                    string input = Regex.Replace(tokens[index1].Text, UFunctionNumber, replacement, RegexOptions.IgnoreCase);
                    tokens[index1] = new UFunction(input, index1);
                }
                if (flag && tokens[index1].Text == "\n" && index1 < tokens.Count - 1)
                {
                    while (index1 + 1 < tokens.Count && tokens[index1 + 1].Text == "\n")
                        tokens.RemoveAt(index1);
                }
            }
            assigned.Add(new Delimiter('\r', newIndex));
            tokens.InsertRange(0, assigned);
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

        private string FreeRegister(int motorBank)
        {
            string str = motorBank == 0 ? string.Empty : "." + motorBank.ToString(CultureInfo.InvariantCulture);
            foreach (Parameter parameter in available)
            {
                if (!assignments.ContainsKey(parameter.Text + str))
                    return parameter.Text + str;
            }
            throw new CompileException(NoRegistersLeft, CompileError, -1);
        }

        private string RegisterHolding(int value, int id)
        {
            foreach (KeyValuePair<string, int> assignment in assignments)
            {
                if (assignment.Value == value && assignment.Key.EndsWith("." + id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    return assignment.Key;
            }
            return null;
        }

        private CmpToken PreviousNotSpace(int index)
        {
            while (index-- > 0)
            {
                if (tokens[index].GetType() != typeof(Space))
                    return tokens[index];
            }
            return null;
        }

        private static bool IsBankStart(List<CmpToken> list, int index)
        {
            Type type = list[index].GetType();
            return (type == typeof(BankParameter) || type == typeof(LogicParameter)) && !list[index].Text.Contains("100");
        }

        private void PopulateAvailable(string code, CmType type)
        {
            available = new List<Parameter>();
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
                for (int index = 1; index <= 200; ++index)
                {
                    if (!Regex.IsMatch(code, "p" + index.ToString() + "(\\.[0-9]+)?", RegexOptions.IgnoreCase))
                        available.Add(new Parameter("P" + index.ToString(), -1));
                }
            }
        }
    }
}
