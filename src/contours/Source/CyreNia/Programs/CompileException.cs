using System;

namespace CyreNia.Programming
{
    // A program that would not compile: the compiler's message, a heading for showing it, and the index
    // of the line it concerns.
    public sealed class CompileException : Exception
    {
        /// <summary>
        /// The message becomes the exception's Message; heading and index travel with it for
        /// display.
        /// </summary>
        public CompileException(string message, string heading, int index) : base(message)
        {
            Heading = heading;
            Index = index;
        }

        public string Heading { get; }

        public int Index { get; }
    }
}
