using System;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Gen = CyreNia.Generate;

namespace CyreNia.ViewModel.Generate
{
    /// <summary>
    /// A file of the request, added or an edit made, with Remove in reach.
    /// </summary>
    public class PendingFile : ObservableObject
    {
        private readonly Action<PendingFile> remove;
        private RelayCommand removeCommand;
        private bool canRemove = true;

        public PendingFile(Gen.Attachment attachment, Action<PendingFile> remove)
        {
            Attachment = attachment;
            this.remove = remove;
        }

        public Gen.Attachment Attachment { get; private set; }

        /// <summary>The attachment's source name.</summary>
        public string Name => Attachment.Source;

        /// <summary>A glyph rather than a thumbnail -- this is what was added, not a render of it.</summary>
        public string Icon
        {
            get
            {
                // Only the first file picks the glyph. Attachment.Files must hold at least one
                // file, or First throws.
                switch (Attachment.Files.First().Kind)
                {
                    case Gen.AttachedKind.Picture:
                        return "ImageOutline";
                    case Gen.AttachedKind.DrawingPoints:
                    case Gen.AttachedKind.DrawingPicture:
                        return "VectorCurve";
                    case Gen.AttachedKind.Path:
                        return "VectorPolyline";
                    default:
                        // Any other kind gets this glyph.
                        return "RotateOrbit";
                }
            }
        }

        public bool CanRemove
        {
            get => canRemove;
            // The Remove button re-queries CanExecute only on a real change.
            set { if (Set(ref canRemove, value)) RemoveCommand.RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// The command is created once on first use, and its state is read from canRemove.
        /// </summary>
        public RelayCommand RemoveCommand
            => removeCommand ?? (removeCommand = new RelayCommand(Remove, CanRemoveNow));

        /// <summary>
        /// The owner's callback does the removal, since this file holds no list.
        /// </summary>
        private void Remove() => remove(this);
        private bool CanRemoveNow() => canRemove;
    }
}
