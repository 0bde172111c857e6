using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace CyreNia.Model
{
	/// <summary>
	/// A read-only snapshot of a project's whole saved state, held apart by reference and compared by
	/// value: its name, axes, shows (with their takes), axis groups and default properties as the
	/// project file writes them, and its rig as the rig's own memento sees it (so where the rig's
	/// camera was left is no change).
	/// </summary>
	public class ProjectMemento : IMemento, IEquatable<ProjectMemento>
	{
		public ProjectMemento(Project project)
		{
			if (project == null)
				throw new ArgumentNullException("project");
			Id = project.Id;
			Name = project.Name;
			Axes = StateOf(project.Axes);
			Shows = StateOf(project.Shows);
			AxisGroups = StateOf(project.AxisGroups);
			AxisProperties = StateOf(project.AxisProperties);
			ChartProperties = StateOf(project.ChartProperties);
			Rig = project.ModelRig.CreateMemento();
		}

		public Guid Id { get; private set; }
		public string Name { get; private set; }
		/// <summary>The axes as the project file writes them</summary>
		public string Axes { get; private set; }
		/// <summary>The shows, their profiles and takes, as the project file writes them</summary>
		public string Shows { get; private set; }
		public string AxisGroups { get; private set; }
		public string AxisProperties { get; private set; }
		public string ChartProperties { get; private set; }
		public ModelRigMemento Rig { get; private set; }

		public bool Equals(ProjectMemento m)
		{
			return m != null &&
				   this.Id == m.Id &&
				   String.Equals(this.Name, m.Name) &&
				   String.Equals(this.Axes, m.Axes) &&
				   String.Equals(this.Shows, m.Shows) &&
				   String.Equals(this.AxisGroups, m.AxisGroups) &&
				   String.Equals(this.AxisProperties, m.AxisProperties) &&
				   String.Equals(this.ChartProperties, m.ChartProperties) &&
				   this.Rig.Equals(m.Rig);
		}

		public override bool Equals(object o)
		{
			if (o == null)
			{
				return false;
			}
			if (ReferenceEquals(this, o))
			{
				return true;
			}
			if (GetType() != o.GetType())
			{
				return false;
			}
			return Equals(o as ProjectMemento);
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}

		// A part of the project as the file writes it.
		private static string StateOf<T>(T part)
		{
			StringBuilder text = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				new DataContractSerializer(typeof(T)).WriteObject(writer, part);
			}
			return text.ToString();
		}
	}
}
