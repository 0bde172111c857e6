using System;
using System.IO;
using System.Runtime.Serialization;

namespace CyreNia.Model
{
	/// <summary>
	/// One history entry in a rig's AI trail: the request sent to the AI and the result that
	/// came back, as own data so it survives round trips verbatim. Copies in and out.
	/// </summary>
	[DataContract(Namespace = "", Name = "CyreNiaRigAiVersionV1")]
	public sealed class RigAiVersion
	{
		[DataMember(Name = "n", IsRequired = false)]
		private int number;

		[DataMember(Name = "q", IsRequired = false)]
		private string request;

		[DataMember(Name = "s", IsRequired = false)]
		private string summary;

		[DataMember(Name = "r", IsRequired = false)]
		private ModelRig rig;

		[DataMember(Name = "f", IsRequired = false)]
		private string file;

		// The length unit and the up axis the rig was built against.

		[DataMember(Name = "lu", IsRequired = false)]
		private int unit;

		[DataMember(Name = "up", IsRequired = false)]
		private int up;

		// The saved project this result goes with; absent means the result is implicitly the
		// active saved file. Not encoded at all while it's empty.
		[DataMember(Name = "mf", IsRequired = false, EmitDefaultValue = false)]
		private string matesFrom;

		private RigAiVersion()
		{
		}

		public RigAiVersion(int number, string request, string summary, ModelRig rig, string file,
			ModelLengthUnit unit, ModelUp up, string matesFrom)
		{
			this.number = number;
			this.request = request ?? "";
			this.summary = summary ?? "";
			// The rig is copied by a serializer round trip, so later edits to the caller's rig do
			// not reach this version. The trail is cleared on the copy only.
			this.rig = CopyOf(rig);
			// A version's rig is kept without the trail.
			this.rig.AiHistory = null;
			this.file = file ?? "";
			this.unit = (int) unit;
			this.up = (int) up;
			// Empty is stored as null so that EmitDefaultValue = false leaves "mf" out of the
			// output.
			this.matesFrom = string.IsNullOrEmpty(matesFrom) ? null : matesFrom;
		}

		public int Number
		{
			get { return number; }
		}

		public string Request
		{
			get { return request ?? ""; }
		}

		public string Summary
		{
			get { return summary ?? ""; }
		}

		/// <summary>A copy of the result's rig.</summary>
		public ModelRig Rig
		{
			// A new copy on every read; edits to it never change the stored version.
			get { return CopyOf(rig ?? new ModelRig()); }
		}

		public string File
		{
			get { return file ?? ""; }
		}

		public ModelLengthUnit Unit
		{
			// Values outside 1 to 4, including 0 from a file without "lu", read as Metres.
			get { return unit >= 1 && unit <= 4 ? (ModelLengthUnit) unit : ModelLengthUnit.Metres; }
		}

		public ModelUp Up
		{
			// Only 1 reads as Z; 0 from a file without "up", or any other value, reads as Y.
			get { return up == 1 ? ModelUp.Z : ModelUp.Y; }
		}

		/// <summary>The saved project this result goes with, empty when it's the active file.</summary>
		public string MatesFrom
		{
			get { return matesFrom ?? ""; }
		}

		/// <summary>The same version with every file path run through <paramref name="map"/>.</summary>
		internal RigAiVersion MapPaths(System.Func<string, string> map)
		{
			// MemberwiseClone is shallow, so the rig is replaced with its own copy before model
			// files are mapped; this instance stays untouched. Empty paths are never passed to
			// map.
			RigAiVersion copy = (RigAiVersion) MemberwiseClone();
			copy.file = string.IsNullOrEmpty(file) ? file : map(file);
			copy.matesFrom = string.IsNullOrEmpty(matesFrom) ? matesFrom : map(matesFrom);
			copy.rig = CopyOf(rig ?? new ModelRig());
			foreach (RigModel model in copy.rig.Models)
			{
				model.File = model.File.Length > 0 ? map(model.File) : model.File;
			}
			return copy;
		}

		private static ModelRig CopyOf(ModelRig rig)
		{
			DataContractSerializer serializer = new DataContractSerializer(typeof(ModelRig));
			using (MemoryStream stream = new MemoryStream())
			{
				serializer.WriteObject(stream, rig);
				stream.Position = 0;
				return (ModelRig) serializer.ReadObject(stream);
			}
		}
	}
}
