using System.Text;

namespace CyreNia.Import
{
    /// <summary>
    /// How to read a file: the knobs that decide where its columns start and what they mean.
    /// </summary>
    public sealed class MotionFormat
    {
        public const char Comma = ',';
        public const char Semicolon = ';';
        public const char Tab = '\t';

        public MotionFormat()
        {
            // A new format starts as comma and counts as detected, not as the user's choice.
            Delimiter = Comma;
            DelimiterDetected = true;
        }

        public char Delimiter { get; set; }

        /// <summary>True unless the user chose the delimiter.</summary>
        public bool DelimiterDetected { get; set; }

        /// <summary>True when the file writes decimals with a comma.</summary>
        public bool DecimalComma { get; set; }

        /// <summary>Rows above the data to keep as the header.</summary>
        public int HeaderRows { get; set; }

        public Encoding Encoding { get; set; }

        public string EncodingName
        {
            get
            {
                // With no encoding set the name is empty rather than a guess.
                if (Encoding is null)
                    return string.Empty;
                if (Encoding.CodePage == 1252)
                    return "Windows-1252";
                if (Encoding.CodePage == 1200 || Encoding.CodePage == 1201)
                    return "UTF-16";
                // Any code page other than 1252, 1200 or 1201 is shown as UTF-8.
                return "UTF-8";
            }
        }

        public MotionFormat Clone()
        {
            // A shallow copy: the clone shares the same Encoding instance, and every other member
            // is a value.
            return (MotionFormat)MemberwiseClone();
        }
    }
}
