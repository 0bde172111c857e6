using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CyreNia.Localization;
namespace CyreNia.Generate
{
    /// <summary>
    /// One file the person attached, held as it is sent to the model.
    /// </summary>
    public sealed class AttachedFile
    {
        public AttachedFile(string name, string source, AttachedKind kind, byte[] bytes, string mediaType, int width = 0, int height = 0)
        {
            Name = name; Source = source; Kind = kind; Bytes = bytes; MediaType = mediaType; Width = width; Height = height;
        }

        /// <summary>The file's own name.</summary>
        public string Name { get; private set; }

        /// <summary>Where the file came from.</summary>
        public string Source { get; private set; }
        public AttachedKind Kind { get; private set; }

        /// <summary>The whole file.</summary>
        public byte[] Bytes { get; private set; }

        /// <summary>The media type it is sent with.</summary>
        public string MediaType { get; private set; }

        /// <summary>The image's width in pixels, 0 when not known.</summary>
        public int Width { get; private set; }

        /// <summary>The image's height in pixels, 0 when not known.</summary>
        public int Height { get; private set; }

        public bool IsImage { get { return Kind == AttachedKind.Picture || Kind == AttachedKind.DrawingPicture; } }
    }

    /// <summary>
    /// What taking files left: the files worth sending, a refusal if none could be
    /// accepted, and a note about what was done.
    /// </summary>
    public sealed class Attachment
    {
        public Attachment(string source, IList<AttachedFile> files, string refusal, string note)
        {
            Source = source; Files = files ?? new List<AttachedFile>(); Refusal = refusal; Note = note;
        }

        /// <summary>Where it came from.</summary>
        public string Source { get; private set; }

        /// <summary>The files taken - possibly empty, and possibly only some of what was offered.</summary>
        public IList<AttachedFile> Files { get; private set; }

        /// <summary>Non-null when the whole thing was refused: why.</summary>
        public string Refusal { get; private set; }

        /// <summary>A remark about what was taken, or null.</summary>
        public string Note { get; private set; }

        public bool IsRefused { get { return Refusal != null; } }
    }

    /// <summary>
    /// Taking a file the person attached: what it is, by its extension, and the files that go to
    /// the model for it. A picture goes as it is; a drawing (SVG) goes as its lines flattened to
    /// points and as a picture of them; an animation, a motion capture or a path goes into the
    /// container as it is.
    /// </summary>
    public static class Attachments
    {
        private static readonly string[] PictureExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

        private static readonly Dictionary<string, KeyValuePair<AttachedKind, string>> Others =
            new Dictionary<string, KeyValuePair<AttachedKind, string>>
            {
                { ".glb", new KeyValuePair<AttachedKind, string>(AttachedKind.Animation, "model/gltf-binary") },
                { ".gltf", new KeyValuePair<AttachedKind, string>(AttachedKind.Animation, "model/gltf+json") },
                { ".bvh", new KeyValuePair<AttachedKind, string>(AttachedKind.MotionCapture, "text/plain") },
                { ".obj", new KeyValuePair<AttachedKind, string>(AttachedKind.Path, "text/plain") }
            };

        /// <summary>The extensions taken, as ".png".</summary>
        public static IEnumerable<string> Extensions
        {
            get { return PictureExtensions.Concat(new[] { ".svg" }).Concat(Others.Keys); }
        }

        /// <summary>
        /// The files to send for one file. <paramref name="namesAlreadyUsed"/> are the names already
        /// held or sent: a file is given another name rather than sent twice under one.
        /// </summary>
        public static Attachment From(string name, byte[] bytes, IList<string> namesAlreadyUsed)
        {
            // Any directory part is dropped, and a null name becomes empty, which has no extension
            // and so falls through to the unknown-kind refusal.
            name = Path.GetFileName(name ?? "");
            // A copy: names given out here are added to it, not to the caller's list. The copy
            // still keeps the CSV and the PNG of one drawing from taking the same name.
            List<string> used = (namesAlreadyUsed ?? new List<string>()).ToList();
            // Lower-cased, so "Walk.GLB" matches ".glb".
            string extension = Path.GetExtension(name).ToLowerInvariant();
            if (bytes == null || bytes.Length == 0)
            {
                return Refused(name, UIStrings.GenerateAttachEmpty);
            }
            if (PictureExtensions.Contains(extension))
            {
                string mediaType;
                int width, height;
                // The media type and size come from the header, not the extension. A ".png"
                // holding a JPEG is sent as image/jpeg, and a file whose header reads as none of
                // the four is refused.
                if (!PictureOf(bytes, out mediaType, out width, out height))
                {
                    return Refused(name, UIStrings.GenerateAttachNotPicture);
                }
                return Taken(name, null, new AttachedFile(Unique(name, used), name, AttachedKind.Picture, bytes, mediaType, width, height));
            }
            if (extension == ".svg")
            {
                return Drawing(name, bytes, used);
            }
            KeyValuePair<AttachedKind, string> other;
            if (Others.TryGetValue(extension, out other))
            {
                return Taken(name, null, new AttachedFile(Unique(name, used), name, other.Key, bytes, other.Value));
            }
            return new Attachment(name, null, string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateAttachUnknownKind,
                name, string.Join(", ", Extensions)), null);
        }

        private static Attachment Drawing(string name, byte[] bytes, List<string> used)
        {
            SvgFlattening drawing;
            try
            {
                // UTF-8 unless the bytes start with a byte order mark, which then decides the
                // encoding.
                drawing = SvgFlattener.Flatten(new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true).ReadToEnd());
            }
            catch (XmlException e)
            {
                return new Attachment(name, null, string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateAttachDrawingUnreadable, name, e.Message), null);
            }
            // A drawing with no strokes would give an empty CSV and a blank picture, so it is
            // refused.
            if (drawing.Strokes.Count == 0)
            {
                return Refused(name, UIStrings.GenerateAttachDrawingEmpty);
            }
            string stem = Path.GetFileNameWithoutExtension(name);
            int width, height;
            byte[] picture = SvgFlattener.RenderPng(drawing.Strokes, out width, out height);
            // The note is only made when something was left out. Each entry is shown as "key
            // (value)".
            string note = drawing.LeftOut.Count == 0 ? null : string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateAttachDrawingLeftOut,
                name, string.Join(", ", drawing.LeftOut.Select(k => k.Key + " (" + k.Value + ")")));
            // The points go first, then the picture. The CSV is UTF-8 with no byte order mark.
            return Taken(name, note,
                new AttachedFile(Unique(stem + ".csv", used), name, AttachedKind.DrawingPoints,
                    new UTF8Encoding(false).GetBytes(SvgFlattener.ToCsv(drawing.Strokes)), "text/csv"),
                new AttachedFile(Unique(stem + ".png", used), name, AttachedKind.DrawingPicture, picture, "image/png", width, height));
        }

        private static Attachment Taken(string name, string note, params AttachedFile[] files)
        {
            return new Attachment(name, files.ToList(), null, note);
        }

        private static Attachment Refused(string name, string format)
        {
            return new Attachment(name, null, string.Format(CultureInfo.CurrentCulture, format, name), null);
        }

        /// <summary>The name, or "name (2).ext" and on where it is taken; the name given is taken from then on.</summary>
        private static string Unique(string name, List<string> used)
        {
            string given = name;
            // Compared without case, and always built from the original name. With "walk.glb" and
            // "walk (2).glb" used, "Walk.glb" becomes "walk (3).glb" if the stem is lower case,
            // and "Walk (3).glb" otherwise.
            for (int n = 2; used.Contains(given, StringComparer.OrdinalIgnoreCase); n++)
            {
                given = Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name);
            }
            used.Add(given);
            return given;
        }

        /// <summary>The picture's media type and size, read from its header: PNG, JPEG, GIF or WebP.</summary>
        internal static bool PictureOf(byte[] b, out string mediaType, out int width, out int height)
        {
            mediaType = null;
            width = height = 0;
            // PNG: width and height are 4-byte big-endian at offsets 16 and 20. The length check
            // keeps offset 23 in range.
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                mediaType = "image/png";
                width = Big(b, 16, 4);
                height = Big(b, 20, 4);
            }
            else if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            {
                mediaType = "image/gif";
                // GIF: 2-byte little-endian. Bytes 0x40 0x01 give 320.
                width = b[6] | b[7] << 8;
                height = b[8] | b[9] << 8;
            }
            else if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                // The segments up to the first frame header, which holds the size.
                for (int i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + Big(b, i + 2, 2))
                {
                    int marker = b[i + 1];
                    // The frame header markers C0 to CF, except C4, C8 and CC, which are not frame
                    // headers. After the length comes a precision byte, then height, then width.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        mediaType = "image/jpeg";
                        height = Big(b, i + 5, 2);
                        width = Big(b, i + 7, 2);
                        break;
                    }
                }
            }
            else if (b.Length > 30 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP")
            {
                mediaType = "image/webp";
                switch (Encoding.ASCII.GetString(b, 12, 4))
                {
                    case "VP8 ":
                        // VP8: 14-bit little-endian sizes; the two top bits are masked off.
                        width = (b[26] | b[27] << 8) & 0x3FFF;
                        height = (b[28] | b[29] << 8) & 0x3FFF;
                        break;
                    case "VP8L":
                        // VP8L: width minus 1 and height minus 1 are 14 bits each, packed from
                        // byte 21.
                        width = 1 + ((b[22] & 0x3F) << 8 | b[21]);
                        height = 1 + ((b[24] & 0x0F) << 10 | b[23] << 2 | (b[22] & 0xC0) >> 6);
                        break;
                    case "VP8X":
                        // VP8X: canvas width minus 1 and height minus 1, each 24-bit
                        // little-endian.
                        width = 1 + (b[24] | b[25] << 8 | b[26] << 16);
                        height = 1 + (b[27] | b[28] << 8 | b[29] << 16);
                        break;
                }
            }
            // A WebP with another chunk keeps sizes of 0, and a JPEG with no frame header keeps no
            // type; either way the file is refused.
            return mediaType != null && width > 0 && height > 0;
        }

        private static int Big(byte[] b, int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                // Big-endian: bytes 0x01 0x40 give 320.
                value = value << 8 | b[at + i];
            }
            return value;
        }
    }
}
