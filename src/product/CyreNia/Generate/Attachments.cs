using System.Collections.Generic;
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

        public bool IsImage { get { return Kind == AttachedKind.Image || Kind == AttachedKind.DrawingPicture; } }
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
}
