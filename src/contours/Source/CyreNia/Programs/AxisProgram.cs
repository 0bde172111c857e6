using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyreNia.Localization;

namespace CyreNia.Programming
{
    public static class AxisProgram
    {
        // The save statement used when the default program has none of its own.
        public const string DefaultSave = "$.1";
        // The bank number the motor takes to erase its memory.
        const int EraseAll = 100;

        // Put the values recorded for this device where the default program defines them: the K37 line
        // is given the recorded K37 and followed by the homing lines, and every run-to speed and
        // acceleration is given the recorded one.  Where the default program has no K37 line, one is
        // added at the top, followed by the homing lines.
        public static string DefaultFor(string defaultProgram, MotorDefaults values)
        {
            // A null value set or an empty program is handed back as it is, null included.
            if (values == null || String.IsNullOrEmpty(defaultProgram)) return defaultProgram;

            // The heading comment goes in only when homing lines follow it; without any, the K37
            // line stands alone.
            var homing = values.HomingLines != null && values.HomingLines.Count > 0
                ? new List<string> { "// " + UIStrings.ProgramHomingComment }.Concat(values.HomingLines).ToList()
                : new List<string>();

            var lines = new List<string>();
            bool insertedK37 = false;

            // All three line-ending styles are read alike, and the result is joined with CRLF
            // whatever the input used.
            foreach (string line in defaultProgram.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                Match global = K37Line.Match(line);

                // Only the first whole-line K37 assignment is rewritten; a later one falls through
                // and is kept unchanged. Group 1 keeps any suffix, so "K37.1 = 5" with a recorded
                // 12 becomes "K37.1=12".
                if (global.Success && !insertedK37)
                {
                    lines.Add("K37" + global.Groups[1].Value + "=" + values.K37.ToString(CultureInfo.InvariantCulture));
                    lines.AddRange(homing);
                    insertedK37 = true;
                }
                else if (RunToValue.IsMatch(line))
                {
                    // Every A1 or S1 assignment at the start of the line or after a comma keeps
                    // its left side and gets the recorded number: "S1=100,a1=20" with S1 300 and
                    // A1 50 becomes "S1=300,a1=50".
                    lines.Add(RunToValue.Replace(line, m =>
                        m.Groups[1].Value + (String.Equals(m.Groups[2].Value, "A", StringComparison.OrdinalIgnoreCase) ? values.A1 : values.S1)
                                               .ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    lines.Add(line);
                }
            }

            if (!insertedK37)
            {
                // No K37 line in the default program: still leave one with the device's own number in it,
                // ahead of the homing settings.
                lines.Insert(0, "K37=" + values.K37.ToString(CultureInfo.InvariantCulture));
                // The homing lines go straight after the inserted K37, at index 1.
                lines.InsertRange(1, homing);
            }

            return String.Join("\r\n", lines);
        }

        // The statements of the default program stripped of its save, as text lines; these decide what
        // can be handed to the motor.
        public static IList<string> DefaultLines(string defaultProgram)
        {
            // Every save is dropped here so that LinesToLoad can put the save back at the end.
            return MotorProgram.Prepare(defaultProgram).Where(l => !MotorProgram.IsSave(l)).ToList();
        }

        // The statement from the default program that saves the parameters, trimmed.
        public static string SaveLine(string defaultProgram)
        {
            // The last save wins where there are several; with none, DefaultSave is used.
            string line = MotorProgram.Prepare(defaultProgram).LastOrDefault(MotorProgram.IsSave);

            return line != null ? line.Trim() : DefaultSave;
        }

        // What loading the program on the motor will put in it: the default program first, then the
        // compiled moves, then the default program's save.
        public static IList<string> LinesToLoad(string defaultProgram, IList<string> compiledLines)
        {
            var lines = new List<string>(DefaultLines(defaultProgram));

            // Null compiled lines load just the default program and the save; blank compiled lines
            // are left out.
            if (compiledLines != null)
                lines.AddRange(compiledLines.Where(l => !String.IsNullOrWhiteSpace(l)));

            // A compiled program that already ends in a save gets no second one.
            if (!MotorProgram.IsSave(lines.LastOrDefault()))
                lines.Add(SaveLine(defaultProgram));

            return lines;
        }

        // The compiled program as the motor will be given it, each line trimmed.
        public static IList<string> CompiledLines(string compiled)
        {
            return MotorProgram.Prepare(compiled).Select(l => l.Trim()).ToList();
        }

        // The banks the default program uses for itself; the one the motor takes for erasing itself is
        // refused on its own.
        public static ISet<int> ReservedBanks(string defaultProgram)
        {
            // Sorted, so the banks come out in ascending order.
            var banks = new SortedSet<int>();

            foreach (string statement in Statements(DefaultLines(defaultProgram)))
            {
                int bank;
                // Bank 100 is left out so that Check refuses it with the erase message rather than
                // the reserved-bank one.
                if (TryBank(statement, out bank) && bank != EraseAll)
                    banks.Add(bank);
            }

            return banks;
        }

        // The parameters the default program assigns for itself, by name.  These are refused outright
        // rather than warned about.
        public static ISet<string> ReservedParameters(string defaultProgram)
        {
            // Names ignore case and take TryAssigned's form, so "k027.1=5" and "K27=5" both
            // reserve K27.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string statement in Statements(DefaultLines(defaultProgram)))
            {
                string name;
                if (TryAssigned(statement, out name)) names.Add(name);
            }

            return names;
        }

        // Names the banks, parameters and numbers a program would need refusing, and says why.  Returns
        // the first thing refused, with the line of the code it is on, or null where there is nothing to
        // refuse.
        public static ProgramRefusal Check(string defaultProgram, IEnumerable<string> compiledLines, string code = null)
        {
            var banks = ReservedBanks(defaultProgram);
            var names = ReservedParameters(defaultProgram);
            int? defaultK27 = DefaultK27(defaultProgram);
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Set by a B or L statement and cleared by END; only the K27 rules read it.
            bool inBank = false;

            foreach (string statement in Statements(compiledLines))
            {
                int bank;
                string name;
                int occurrence;

                if (TryBank(statement, out bank))
                {
                    string key = "B" + bank.ToString(CultureInfo.InvariantCulture);
                    // Counted before any refusal, so the index agrees with FindLine, which counts
                    // every matching reference in the code, refused or not.
                    int before = Seen(seen, key);

                    // Erasing is checked first; ReservedBanks never holds 100, so this is its only
                    // refusal.
                    if (bank == EraseAll)
                        return Refusal(statement, String.Format(CultureInfo.CurrentCulture, UIStrings.ProgramRefusedErase, statement),
                                       BankLine(code, bank, before));

                    if (banks.Contains(bank))
                        return Refusal(statement, String.Format(CultureInfo.CurrentCulture, UIStrings.ProgramRefusedBank, statement, bank),
                                       BankLine(code, bank, before));

                    inBank = true;
                }
                else if (LogicStart.IsMatch(statement))
                {
                    // Any L statement but L100 opens a block as a bank does.
                    inBank = true;
                }
                else if (BankEnd.IsMatch(statement))
                {
                    inBank = false;
                }
                else if (TryAssigned(statement, out name))
                {
                    // Every assignment is counted, reserved or not, to stay in step with
                    // AssignmentLine.
                    occurrence = Seen(seen, name);

                    if (names.Contains(name))
                    {
                        // K27 gets its own rules only when the default program gives it as a
                        // number; otherwise it is refused like any reserved name. A null problem
                        // lets the statement through.
                        string problem = name == "K27" && defaultK27 != null
                            ? K27Problem(statement, inBank, defaultK27.Value)
                            : Reserved(statement, name);

                        if (problem != null) return Refusal(statement, problem, AssignmentLine(code, name, occurrence));
                    }
                }
            }

            return null;
        }

        static ProgramRefusal Refusal(string statement, string message, int line)
        {
            return new ProgramRefusal(statement, message) { CodeLine = line };
        }

        // Counts the next use of a key, returning how many had been seen before it.
        static int Seen(IDictionary<string, int> seen, string key)
        {
            int before;
            seen.TryGetValue(key, out before);
            // A missing key reads as 0, so three uses of one key return 0, 1 and 2.
            seen[key] = before + 1;
            return before;
        }

        // Why a reserved parameter must not be sent.
        static string Reserved(string statement, string name)
        {
            // Names arrive upper-case without leading zeros, as TryAssigned makes them; anything
            // not listed gets the general message naming the statement.
            switch (name)
            {
                case "K37": return Say(UIStrings.ProgramRefusedK37, name);
                case "K45": return Say(UIStrings.ProgramRefusedHoming, name, UIStrings.ProgramHomingDirection);
                case "K46": return Say(UIStrings.ProgramRefusedHoming, name, UIStrings.ProgramHomingMethod);
                case "K47": return Say(UIStrings.ProgramRefusedHoming, name, UIStrings.ProgramHomingTorque);
                case "K48": return Say(UIStrings.ProgramRefusedHoming, name, UIStrings.ProgramHomingOffset);
                case "K42": return Say(UIStrings.ProgramRefusedHoming, name, UIStrings.ProgramHomingSpeed);
                case "S1": return Say(UIStrings.ProgramRefusedRunToSpeed, name);
                case "A1": return Say(UIStrings.ProgramRefusedRunToAcceleration, name);
                case "P1": return Say(UIStrings.ProgramRefusedStart, name);
                case "K23": return Say(UIStrings.ProgramRefusedEvents, name);
                case "V1": case "V2": case "V3": case "V4": return Say(UIStrings.ProgramRefusedShowPlayer, name);
                default: return Say(UIStrings.ProgramRefusedParameter, statement, name);
            }
        }

        // What is wrong with a K27 assignment in a program.  Inside a bank, or with a value that is not a
        // number of at most four significant digits, it is refused.  Otherwise the input the default
        // program uses as home sensor must read 2, and no other input may.
        static string K27Problem(string statement, bool inBank, int defaultK27)
        {
            Match number = K27Number.Match(statement);
            int k27;

            // Leading zeros don't count toward the four digits, so "00001234" passes; a value with
            // a sign, a point or spaces is refused with the default K27 shown.
            if (inBank || !number.Success || number.Groups[1].Value.TrimStart('0').Length > 4
                || !int.TryParse(number.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out k27))
                return Say(UIStrings.ProgramRefusedK27Number, MotorDefaults.K27Text(defaultK27));

            // k27 is at most 9999 here, so digits is exactly four long and homeSensor, 0 to 4,
            // always indexes inside it.
            int homeSensor = MotorDefaults.HomeSensorIn(defaultK27);
            string digits = MotorDefaults.K27Text(k27);
            string shown = "K27=" + digits;

            // Example: a default K27 of 0200 puts the sensor on input 3; "K27=0020" is refused and
            // 0200 offered instead.
            if (homeSensor > 0 && digits[digits.Length - homeSensor] != '2')
                return Say(UIStrings.ProgramRefusedK27Sensor, shown, homeSensor, MotorDefaults.K27Text(MotorDefaults.K27With(k27, homeSensor)));

            // Inputs are scanned from the right, and the first other input reading 2 is the one
            // named.
            for (int scaleFactor = 1; scaleFactor <= digits.Length; scaleFactor++)
            {
                if (scaleFactor == homeSensor || digits[digits.Length - scaleFactor] != '2') continue;

                if (homeSensor <= 0) return Say(UIStrings.ProgramRefusedK27NoSensor, shown, scaleFactor);
                return Say(UIStrings.ProgramRefusedK27Other, shown, scaleFactor, homeSensor);
            }

            return null;
        }

        // The K27 the default program goes on to give the motor, if its source says so as a number.
        internal static int? DefaultK27(string defaultProgram)
        {
            // The last numeric K27 wins; with none, null makes Check treat K27 as any reserved
            // name.
            int? value = null;

            foreach (string statement in Statements(DefaultLines(defaultProgram)))
            {
                Match number = K27Number.Match(statement);
                int parsed;
                if (number.Success && int.TryParse(number.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)) value = parsed;
            }

            return value;
        }

        static string Say(string format, params object[] args)
        {
            return String.Format(CultureInfo.CurrentCulture, format, args);
        }

        // The line in the editor on which a statement of a program appears, so that a refusal can be shown
        // against the offending line.  Comments and the variables declared in a program take no room.  The
        // occurrence is counted the way Check counts a name, so that the right line is found however many
        // times a name is assigned.
        internal static int AssignmentLine(string code, string name, int occurrence)
        {
            return FindLine(code, occurrence, (statement, vars) =>
                {
                    // Letter and number may be split by spaces and carry leading zeros, so "k 027
                    // = 5" counts as K27.
                    Match direct = CmpAssignment.Match(statement);
                    if (direct.Success)
                        return String.Equals(Canonical(direct.Groups[1].Value, direct.Groups[2].Value), name,
                                             StringComparison.OrdinalIgnoreCase);

                    // A name declared with var stands for its reference only on lines below the
                    // declaration.
                    Match viaVar = CmpVarAssignment.Match(statement);
                    string letter;
                    return viaVar.Success && vars.TryGetValue(viaVar.Groups[1].Value, out letter)
                        && String.Equals(letter, name, StringComparison.OrdinalIgnoreCase);
                });
        }

        internal static int BankLine(string code, int bank, int occurrence)
        {
            return FindLine(code, occurrence, (statement, vars) =>
                {
                    // A reference such as "B 05" counts as bank 5.
                    Match reference = CmpBank.Match(statement);
                    int referenced;
                    return reference.Success
                        && int.TryParse(reference.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out referenced)
                        && referenced == bank;
                });
        }

        static int FindLine(string code, int occurrence, Func<string, IDictionary<string, string>, bool> matches)
        {
            // No code gives 0, the value for a refusal that cannot be placed on a line.
            if (String.IsNullOrEmpty(code)) return 0;

            string[] lines = code.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A block comment may run across lines, so its state carries from one line to the
            // next.
            bool inComment = false;
            int seen = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                string statement = WithoutComments(lines[i], ref inComment).Trim();
                Match declares = VarLine.Match(statement);

                // Declarations are recorded and never count as a match themselves.
                if (declares.Success)
                {
                    vars[declares.Groups[1].Value] = Canonical(declares.Groups[2].Value, declares.Groups[3].Value);
                    continue;
                }

                // A line holding several statements is returned for whichever one matches;
                // occurrence counts from 0, the line from 1.
                foreach (string one in Statements(new[] { statement }))
                    if (matches(one, vars) && seen++ == occurrence) return i + 1;
            }

            // Fewer matches than the occurrence asks for gives 0.
            return 0;
        }

        static string WithoutComments(string line, ref bool inComment)
        {
            var sb = new StringBuilder();
            bool quoted = false;

            for (int i = 0; i < line.Length; i++)
            {
                char here = line[i];
                char next = i + 1 < line.Length ? line[i + 1] : '\0';

                if (inComment)
                {
                    if (here == '*' && next == '/') { inComment = false; i++; }
                    continue;
                }

                // Comment markers inside quotes are kept as text, and the quotes themselves are
                // kept too.
                if (!quoted && here == '/' && next == '/') break;
                if (!quoted && here == '/' && next == '*') { inComment = true; i++; continue; }

                if (here == '"') quoted = !quoted;
                sb.Append(here);
            }

            return sb.ToString();
        }

        // How a reference in the source is written as a program refers to it: whatever is left after the
        // leading zeros, so that a program reaches the same name the rest of the page does.
        static string Canonical(string letter, string number)
        {
            int value;
            // ("k", "027") gives "K27"; a number too long for int is kept as written.
            return letter.ToUpperInvariant() + (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value.ToString(CultureInfo.InvariantCulture) : number);
        }

        // The statements of a program in the order the motor gets them, split at commas outside quotes and
        // trimmed.  Pulled out so that a check and a count of the program agree on what the program is.
        internal static IEnumerable<string> Statements(IEnumerable<string> lines)
        {
            // Null input or null lines yield nothing rather than throwing.
            if (lines == null) yield break;

            foreach (string line in lines)
            {
                if (line == null) continue;
                const char separator = ',';
                var statement = new StringBuilder();
                bool quoted = false;
                foreach (char c in line)
                {
                    // An unclosed quote keeps the rest of the line as one statement.
                    if (c == '"') quoted = !quoted;

                    if (c == separator && !quoted)
                    {
                        // Empty pieces are dropped: "B1, ,K27=0020" gives "B1" and "K27=0020".
                        if (statement.ToString().Trim().Length > 0) yield return statement.ToString().Trim();
                        statement.Clear();
                        continue;
                    }

                    statement.Append(c);
                }

                if (statement.ToString().Trim().Length > 0) yield return statement.ToString().Trim();
            }
        }

        static bool TryBank(string statement, out int bank)
        {
            bank = 0;
            Match match = BankStart.Match(statement);
            // Only a whole "B<number>", with an optional point suffix and no spaces, is a bank; a
            // number too large for int is not.
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out bank);
        }

        // The name a statement assigns, or nothing if it does not assign one.  Only the reference before
        // the assignment is looked at, so that the value it is given can be anything.
        static bool TryAssigned(string statement, out string name)
        {
            name = null;
            // The pattern takes =, +=, -=, *= and /= but not ==; "k027.1+=5" gives "K27", and a
            // number too large for int gives no name.
            Match match = Assignment.Match(statement);
            int number;
            if (!match.Success || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number)) return false;
            name = match.Groups[1].Value.ToUpperInvariant() + number.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        // The comment block shown above a program: the default program's lines between a first and a last
        // comment, with a note where it holds nothing but comments.
        public static string Header(string defaultProgram)
        {
            var header = new StringBuilder();
            header.Append("// ").Append(UIStrings.ProgramHeaderFirst).Append("\r\n");

            IList<string> shown = ShownLines(defaultProgram);

            // All is true for an empty list, so an empty default program also gets the missing
            // note.
            if (shown.All(MotorProgram.IsComment))
                header.Append("// ").Append(UIStrings.ProgramHeaderMissing).Append("\r\n");

            foreach (string line in shown)
                header.Append(line).Append("\r\n");

            header.Append("// ").Append(UIStrings.ProgramHeaderLast).Append("\r\n");
            return header.ToString();
        }

        // The lines of the default program that are shown: neither blank nor the save.
        public static IList<string> ShownLines(string defaultProgram)
        {
            if (String.IsNullOrEmpty(defaultProgram)) return new List<string>();

            // "\r\n" comes first so a CRLF counts as one break; shown lines are not trimmed.
            return defaultProgram.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                                 .Where(l => !String.IsNullOrWhiteSpace(l) && !MotorProgram.IsSave(l))
                                 .ToList();
        }

        static readonly Regex BankStart = new Regex(@"^B(\d+)(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Assignment = new Regex(@"^([A-Z])(\d+)(?:\.\d+)?[+\-*/]?=(?!=)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex K37Line = new Regex(@"^\s*K37(\.\d+)?\s*=\s*-?\d+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex RunToValue = new Regex(@"(?<=^|,)(\s*([AS])1(?:\.\d+)?\s*=\s*)-?\d+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// L100 fails the lookahead, so it does not open a block.
        /// </summary>
        static readonly Regex LogicStart = new Regex(@"^L0*(?!100(?:\.|$))\d+(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex BankEnd = new Regex(@"^END(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex K27Number = new Regex(@"^K0*27(?:\.\d+)?=(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex VarLine = new Regex(@"^var\s+([A-Za-z_]+)\s+([A-Za-z])0*(\d+)(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Unlike the patterns above, these allow spaces and leading zeros between letter and
        /// number.
        /// </summary>
        static readonly Regex CmpAssignment = new Regex(@"^([A-Za-z])\s*0*(\d+)(?:\.\d+)?\s*[+\-*/]?=(?!=)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex CmpVarAssignment = new Regex(@"^([A-Za-z_]+)\s*[+\-*/]?=(?!=)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex CmpBank = new Regex(@"^B\s*0*(\d+)(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
