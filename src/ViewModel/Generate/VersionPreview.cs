using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using log4net;
using CyreNia.Generate;
using CyreNia.Import;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.ViewModel.Import;
using CyreNia.Localization;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel.Generate
{
	/// <summary>The preview of one shown version: its plotted series, the path its axes take, and the
	/// trace picture it was made from.</summary>
	public class VersionPreview : ObservableObject, IPreviewCardSource
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(VersionPreview));

		/// <summary>
		/// One shared empty list keeps Preview from ever being null. Staying empty from one Show to
		/// the next reuses it, so Set sees no change.
		/// </summary>
		private static readonly IList<PreviewSeries> NoSeries = new PreviewSeries[0];

		private readonly int intervalMs;
		private readonly IList<AxisGroup> groups;

		private ShowVersion version;
		private IList<PreviewSeries> preview = NoSeries;
		private double previewEndMs;
		private PreviewPath previewPath;
		private PathCameraChoice previewCamera;
		private bool previewShowsPath = Settings.Default.ImportPreviewPath;
		private ImageSource traceImage;
		private bool traceChosen;

		/// <summary>Built once: the four cameras don't change.</summary>
		public IList<PathCameraChoice> PreviewCameras { get; } = new List<PathCameraChoice>
		{
			new PathCameraChoice(PathCamera.ThreeD, UIStrings.PathCamera3D),
			new PathCameraChoice(PathCamera.Top, UIStrings.PathCameraTop),
			new PathCameraChoice(PathCamera.Front, UIStrings.PathCameraFront),
			new PathCameraChoice(PathCamera.Side, UIStrings.PathCameraSide)
		};

		public VersionPreview(int intervalMs, IEnumerable<AxisGroup> groups)
		{
			this.intervalMs = intervalMs;
			// The groups are copied, and null becomes empty.
			this.groups = (groups ?? System.Linq.Enumerable.Empty<AxisGroup>()).ToList();
		}

		/// <summary>Null while nothing is shown.</summary>
		public ShowVersion Version { get { return version; } }

		public bool HasVersion { get { return version != null; } }

		/// <summary>Heading over the preview: original version is just that word, others get a number.</summary>
		public string PreviewTitle
		{
			get
			{
				if (version == null) return null;
				// Version number 0 is the original.
				if (version.Number == 0) return UIStrings.GenerateVersionOriginal;
				return string.Format(
					System.Globalization.CultureInfo.CurrentCulture, UIStrings.GenerateVersionTitle,
					version.Number, ShowPrompt.OneLine(version.Request));
			}
		}

		/// <summary>Caption of the picture.</summary>
		public string PreviewCaption { get { return UIStrings.GeneratePreviewCaption; } }

		/// <summary>The caption under the path; null when there is no path.</summary>
		public string PreviewPathCaption
		{
			get
			{
				return previewPath == null ? null : string.Format(
					System.Globalization.CultureInfo.CurrentCulture, UIStrings.GeneratePreviewPathCaption,
					previewPath.Caption);
			}
		}

		/// <summary>What the picture draws: one series per axis the version has values for, or none before
		/// one is shown. A new list each time.</summary>
		public IList<PreviewSeries> Preview
		{
			get { return preview; }
			private set { Set(ref preview, value); }
		}

		/// <summary>The longest series' end, in ms; 0 when there are none.</summary>
		public double PreviewEndMs
		{
			get { return previewEndMs; }
			private set { Set(ref previewEndMs, value); }
		}

		/// <summary>The path of the shown version, from <see cref="ImportPathPreview"/>, spread over the
		/// axes' groups; null when there is none.</summary>
		public PreviewPath PreviewPath
		{
			get { return previewPath; }
			private set
			{
				// Set returns false when the value is unchanged, so the dependent properties
				// aren't raised.
				if (!Set(ref previewPath, value)) return;
				RaisePropertyChanged(nameof(CanShowPath));
				RaisePropertyChanged(nameof(HasPreviewChoice));
				RaisePropertyChanged(nameof(PreviewPathCaption));
				RaisePreviewMode();
			}
		}

		/// <summary>Is there a path to show.</summary>
		public bool CanShowPath { get { return previewPath != null; } }

		/// <summary>Is the time plot chosen; setting it to true chooses it.</summary>
		public bool PreviewTimeChosen
		{
			// These follow the stored choice even when there is no path. ShowsPath also needs one,
			// so ShowsTime can be true while PreviewPathChosen is.
			get { return !ShowsTrace && !previewShowsPath; }
			// Only true acts, as for a group of radio buttons.
			set { if (value) ChoosePreview(false); }
		}

		public bool PreviewPathChosen
		{
			get { return !ShowsTrace && previewShowsPath; }
			set { if (value) ChoosePreview(true); }
		}

		/// <summary>The trace picture of the shown version's source; null when there is none.</summary>
		public ImageSource PreviewTraceImage
		{
			get { return traceImage; }
			private set
			{
				if (!Set(ref traceImage, value)) return;
				RaisePropertyChanged(nameof(CanShowTrace));
				RaisePropertyChanged(nameof(HasPreviewChoice));
				RaisePreviewMode();
			}
		}

		/// <summary>Is there a tracing to show.</summary>
		public bool CanShowTrace { get { return traceImage != null; } }

		/// <summary>Is there anything to show besides the time plot.</summary>
		public bool HasPreviewChoice { get { return CanShowPath || CanShowTrace; } }

		/// <summary>What the preview shows is the trace the version was made from - once chosen, it stays
		/// until the time or the path is.</summary>
		public bool PreviewTraceChosen
		{
			get { return ShowsTrace; }
			set
			{
				// Setting false does nothing. Setting true while already chosen raises nothing.
				if (!value || traceChosen) return;
				traceChosen = true;
				RaisePreviewMode();
			}
		}

		public string PreviewTraceCaption { get { return UIStrings.GeneratePreviewTraceCaption; } }

		/// <summary>Does the preview show the trace itself - the selected version was made from one and the
		/// user chose to see it.</summary>
		public bool ShowsTrace { get { return traceChosen && traceImage != null; } }

		/// <summary>Does the preview show the path instead of plotting the versions.</summary>
		public bool ShowsPath { get { return !ShowsTrace && previewShowsPath && previewPath != null; } }

		/// <summary>Does the preview plot the versions.</summary>
		public bool ShowsTime { get { return !ShowsTrace && !ShowsPath; } }

		/// <summary>Is the path shown in 3D.</summary>
		public bool ShowsPath3D { get { return ShowsPath && previewPath.Is3D; } }

		/// <summary>The path reading is taken in 3D by default; the buttons over it re-aim it at one of the
		/// plan views.</summary>
		public PathCameraChoice PreviewCamera
		{
			// Nothing chosen means the first camera, so 3D must stay first in the list.
			get { return previewCamera ?? PreviewCameras[0]; }
			set { Set(ref previewCamera, value); }
		}

		/// <summary>
		/// Shows a version, or nothing when null: its values at the interval are plotted for every axis
		/// that has them, and its path is built from the same values over the axes' groups.
		/// When the version can't be drawn, nothing is plotted.
		/// </summary>
		public void Show(ShowVersion shown, IList<Axis> axes)
		{
			axes = axes ?? new List<Axis>();

			// A newly shown trace picture is chosen to be seen; re-showing the same one leaves the choice
			// alone.
			if (!ReferenceEquals(shown, version) && shown != null && shown.Show.TraceImage != null &&
				(version == null || shown.Show.TraceImage != version.Show.TraceImage)) traceChosen = true;
			// This has to come after the trace check above, which compares against the previous
			// version.
			version = shown;
			// The picture is decoded again on every Show, even for the same version.
			PreviewTraceImage = shown == null ? null : Picture(shown.Show.TraceImage);

			var plotted = new List<PreviewSeries>();
			var paths = new List<KeyValuePair<Axis, ImportedTrack>>();
			if (shown != null)
			{
				try
				{
					var full = shown.Full(intervalMs);
					foreach (Axis axis in axes)
					{
						// Only the first column whose name matches the axis is used. Axes with no
						// match, or with no samples, get no series and no path.
						double[] samples = full
							.Where(c => CyreNia.Generate.ColumnMatch.SameName(c.Key, axis.Name))
							.Select(c => c.Value).FirstOrDefault();
						if (samples == null || samples.Length == 0) continue;

						// End is the start of the last sample: 11 samples at 50 ms end at 500 ms.
						// It also serves as the file's end.
						double end = (samples.Length - 1) * (double)intervalMs;
						// An axis without properties has no speed limit.
						double? limit = axis.AxisProperties == null
							? (double?)null : ImportChecks.SpeedLimit(axis.AxisProperties.PositionMultiple);
						plotted.Add(new PreviewSeries(axis.Name, axis.Color, samples, intervalMs, end,
							ImportChecks.TooFastAtMs(samples, intervalMs, limit)));
						paths.Add(new KeyValuePair<Axis, ImportedTrack>(axis,
							new ImportedTrack(intervalMs, samples, new Placement(0, end))));
					}
				}
				catch (Exception e)
				{
					Log.Warn("Generate: version " + shown.Number + " can't be drawn: " + e.Message);
					// Clearing both keeps the plot and the path showing the same axes.
					plotted.Clear();
					paths.Clear();
				}
			}

			Preview = plotted.Count == 0 ? NoSeries : plotted;
			PreviewEndMs = plotted.Count == 0 ? 0 : plotted.Max(s => s.EndMs);
			PreviewPath = ImportPathPreview.For(paths, groups);
			RaisePropertyChanged(nameof(Version));
			RaisePropertyChanged(nameof(HasVersion));
			RaisePropertyChanged(nameof(PreviewTitle));
		}

		/// <summary>Chooses the time plot or the path; the choice is remembered (ImportPreviewPath).</summary>
		private void ChoosePreview(bool path)
		{
			// Choosing the time plot or the path always drops the trace choice.
			traceChosen = false;
			if (previewShowsPath != path)
			{
				previewShowsPath = path;
				// Settings are written only when the choice really changes, not on every click.
				Settings.Default.ImportPreviewPath = path;
				Settings.Default.Save();
			}
			RaisePreviewMode();
		}

		/// <summary>The PNG as a frozen image; null when there are no bytes or they can't be read as
		/// one.</summary>
		private static ImageSource Picture(byte[] png)
		{
			if (png == null || png.Length == 0) return null;
			try
			{
				var image = new BitmapImage();
				image.BeginInit();
				// OnLoad reads every byte during EndInit, so nothing is read from the stream after
				// this returns.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = new MemoryStream(png);
				image.EndInit();
				// Frozen, so the picture can't change and can be used from any thread.
				image.Freeze();
				return image;
			}
			catch (Exception e) when (e is NotSupportedException || e is IOException
				|| e is InvalidOperationException || e is ArgumentException)
			{
				Log.Warn("Generate: trace.png can't be shown: " + e.Message);
				return null;
			}
		}

		/// <summary>Raises every property that depends on what the preview shows.</summary>
		private void RaisePreviewMode()
		{
			RaisePropertyChanged(nameof(PreviewTimeChosen));
			RaisePropertyChanged(nameof(PreviewPathChosen));
			RaisePropertyChanged(nameof(PreviewTraceChosen));
			RaisePropertyChanged(nameof(ShowsTrace));
			RaisePropertyChanged(nameof(ShowsPath));
			RaisePropertyChanged(nameof(ShowsTime));
			RaisePropertyChanged(nameof(ShowsPath3D));
		}
	}
}
