/*
 * Defines the tokens and declarations that CmpCompiler works with. Each token class only tags a
 * piece of source text. The compiler tells tokens apart by exact runtime type and joins their Text
 * into the output, so a token's Text must be the exact text to emit. Declaration and
 * DeclarationList hold #define and var entries as a name, a text value and a statement position.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyreNia.Programming
{
    /// <summary>
    /// Text is what CompileTokens concatenates into the result.
    /// </summary>
    internal abstract class CmpToken
    {
        /// <summary>
        /// For scanned tokens this is a character count from Scan; tokens created in CompileTokens
        /// get token-list or declaration positions instead.
        /// </summary>
        internal int Index;

        public abstract string Text { get; }

        public override string ToString() => Text;
    }

    /// <summary>
    /// Returns the fixed text given at construction.
    /// </summary>
    internal abstract class CmpTextToken : CmpToken
    {
        private readonly string text;

        protected CmpTextToken(string text, int index)
        {
            this.text = text;
            Index = index;
        }

        public override string Text => text;
    }

    internal sealed class UserName : CmpTextToken
    {
        internal UserName(string text, int index) : base(text, index) { }
    }

    internal sealed class Parameter : CmpTextToken
    {
        internal Parameter(string text, int index) : base(text, index) { }
    }

    internal sealed class EqualsSign : CmpTextToken
    {
        internal EqualsSign(int index) : base("=", index) { }
    }

    internal sealed class GreaterSign : CmpTextToken
    {
        internal GreaterSign(int index) : base(">", index) { }
    }

    internal sealed class LessSign : CmpTextToken
    {
        internal LessSign(int index) : base("<", index) { }
    }

    internal sealed class NotSign : CmpTextToken
    {
        internal NotSign(int index) : base("!", index) { }
    }

    internal sealed class AndSign : CmpTextToken
    {
        internal AndSign(int index) : base("&&", index) { }
    }

    internal sealed class OrStatement : CmpTextToken
    {
        internal OrStatement(string text, int index) : base(text, index) { }
    }

    /// <summary>
    /// Its text is one space even when the source had a tab; Run strips it from the final output.
    /// </summary>
    internal sealed class Space : CmpTextToken
    {
        internal Space(int index) : base(" ", index) { }
    }

    internal sealed class Define : CmpTextToken
    {
        internal Define(int index) : base("#define", index) { }
    }

    internal sealed class VarKeyword : CmpTextToken
    {
        internal VarKeyword(int index) : base("var", index) { }
    }

    internal sealed class BankParameter : CmpTextToken
    {
        internal BankParameter(string text, int index) : base(text, index) { }
    }

    internal sealed class LogicParameter : CmpTextToken
    {
        internal LogicParameter(string text, int index) : base(text, index) { }
    }

    internal sealed class UFunction : CmpTextToken
    {
        internal UFunction(string text, int index) : base(text, index) { }
    }

    /// <summary>
    /// Built one character at a time while Scan reads a comment; CompileTokens removes it before
    /// output.
    /// </summary>
    internal sealed class Comment : CmpToken
    {
        private readonly StringBuilder text = new StringBuilder();

        internal void Append(char c) => text.Append(c);

        /// <summary>
        /// Returns '\0' while the comment is empty; after Scan's first append it is '/', which Scan
        /// uses for the division operator.
        /// </summary>
        internal char First => text.Length == 0 ? '\0' : text[0];

        public override string Text => text.ToString();
    }

    /// <summary>
    /// Text is the single delimiter character; '\0' marks the end of input and Run strips it.
    /// </summary>
    internal sealed class Delimiter : CmpTextToken
    {
        internal Delimiter(char c, int index) : base(c.ToString(), index) { }
    }

    /// <summary>
    /// Text is the invariant-culture form of Value, so source 007 comes out as 7.
    /// </summary>
    internal sealed class IntegerValue : CmpTextToken
    {
        internal IntegerValue(int value, int index) : base(value.ToString(CultureInfo.InvariantCulture), index) => Value = value;

        internal int Value { get; private set; }
    }

    internal sealed class EndParameter : CmpTextToken
    {
        internal EndParameter(string text, int index) : base(text, index) { }
    }

    internal sealed class StringValue : CmpTextToken
    {
        internal StringValue(string text, int index) : base(text, index) { }
    }

    internal sealed class Query : CmpTextToken
    {
        internal Query(string text, int index) : base(text, index) { }
    }

    internal sealed class LoopStart : CmpTextToken
    {
        internal LoopStart(string text, int index) : base(text, index) { }
    }

    internal sealed class LoopEnd : CmpTextToken
    {
        internal LoopEnd(string text, int index) : base(text, index) { }
    }

    /// <summary>
    /// CmpCompiler creates these only for '+', '-', '*' and '/'.
    /// </summary>
    internal sealed class Operator : CmpTextToken
    {
        internal Operator(char c, int index) : base(c.ToString(), index) => Value = c;

        internal char Value { get; private set; }
    }

    internal sealed class Declaration
    {
        internal Declaration(string name, string value, int index)
        {
            Name = name;
            Value = value;
            Index = index;
        }

        internal string Name { get; private set; }

        internal string Value { get; private set; }

        /// <summary>
        /// The token position of the statement's ending Delimiter; CompileTokens reuses it as the
        /// Index of the tokens it substitutes.
        /// </summary>
        internal int Index { get; private set; }
    }

    internal sealed class DeclarationList
    {
        internal readonly List<Declaration> Items = new List<Declaration>();

        /// <summary>
        /// Returns false and adds nothing when the name is already present. The names are compared
        /// case-sensitively and ordinally, by a linear search.
        /// </summary>
        internal bool Add(string name, string value, int index)
        {
            foreach (Declaration item in Items)
            {
                if (item.Name == name)
                    return false;
            }
            Items.Add(new Declaration(name, value, index));
            return true;
        }
    }
}
