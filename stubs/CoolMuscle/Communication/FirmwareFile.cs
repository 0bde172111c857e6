// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// a motor firmware image (.MSL), read as Motorola S-records: each line "S", a type digit, then hex pairs of
// count, address, data and checksum. The S0 record's data, as text, is the version. No image exists here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CoolMuscle.Communication
{
    public class FirmwareFile
    {
        private FirmwareFile(IList<string> lines, string version, string checksum)
        {
            Lines = lines;
            Version = version;
            Checksum = checksum;
        }

        /// <summary>The records, in the order they are sent.</summary>
        public IList<string> Lines { get; private set; }

        /// <summary>The version its header record names, or null.</summary>
        public string Version { get; private set; }

        /// <summary>The sum of its data bytes, as four hex digits.</summary>
        public string Checksum { get; private set; }

        /// <summary>The image in the text, or null with <paramref name="error"/> saying why.</summary>
        public static FirmwareFile Parse(string text, out string error)
        {
            error = null;
            var lines = new List<string>();
            string version = null;
            int sum = 0;
            int number = 0;

            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                byte[] bytes = Record(line);
                if (bytes == null)
                {
                    error = "Line " + number + " of the firmware is not an S-record";
                    return null;
                }

                int check = 0;
                for (int i = 0; i < bytes.Length - 1; i++)
                {
                    check += bytes[i];
                }
                if (((~check) & 0xFF) != bytes[bytes.Length - 1])
                {
                    error = "Line " + number + " of the firmware fails its checksum";
                    return null;
                }

                int addressBytes = AddressBytes(line[1]);
                int dataStart = 1 + addressBytes;
                for (int i = dataStart; i < bytes.Length - 1; i++)
                {
                    sum = (sum + bytes[i]) & 0xFFFF;
                }
                if (line[1] == '0' && version == null && bytes.Length - 1 > dataStart)
                {
                    version = Encoding.ASCII.GetString(bytes, dataStart, bytes.Length - 1 - dataStart).Trim('\0', ' ');
                    if (version.Length == 0)
                    {
                        version = null;
                    }
                }
                lines.Add(line);
            }

            if (lines.Count == 0)
            {
                error = "The firmware is empty";
                return null;
            }
            return new FirmwareFile(lines, version, sum.ToString("X4", CultureInfo.InvariantCulture));
        }

        // The bytes after "Sn", when the line is a whole record: its count byte matches what follows.
        private static byte[] Record(string line)
        {
            if (line.Length < 4 || line[0] != 'S' || AddressBytes(line[1]) < 0 || line.Length % 2 != 0)
            {
                return null;
            }

            var bytes = new byte[(line.Length - 2) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                byte value;
                if (!byte.TryParse(line.Substring(2 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                {
                    return null;
                }
                bytes[i] = value;
            }
            if (bytes[0] != bytes.Length - 1 || bytes.Length < 2 + AddressBytes(line[1]))
            {
                return null;
            }
            return bytes;
        }

        private static int AddressBytes(char type)
        {
            switch (type)
            {
                case '0':
                case '1':
                case '5':
                case '9':
                    return 2;
                case '2':
                case '6':
                case '8':
                    return 3;
                case '3':
                case '7':
                    return 4;
                default:
                    return -1;
            }
        }
    }
}
