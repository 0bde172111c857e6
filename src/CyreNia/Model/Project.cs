using CyreNia.Localization;
using CyreNia.Services;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// Top-level serializable object containing all application data.
	/// </summary>
	[DataContract(Namespace = "", Name = "CyreNiaProjectV1")]
	public class Project : ObservableObject, IModel
	{
		/// <summary>
		/// Groups of axes.
		/// </summary>
#pragma warning disable 649 // If it does exist or not, should both not produce warnings
		[DataMember(Name = "ag", IsRequired = false)]
		ObservableCollection<AxisGroup> axisGroups;
#pragma warning restore 649

		/// <summary>
		/// Contains all axes added into the project.
		/// </summary>
		[DataMember(IsRequired = true)]
		ObservableCollection<Axis> axes;

		/// <summary>
		/// Default behaviour of each axis when new ones are added.
		/// </summary>
		[DataMember(Name = "ap", IsRequired = true)]
		AxisProperties axisProperties;

		/// <summary>
		/// Default appearance of the axis graph.
		/// </summary>
		[DataMember(Name = "cp", IsRequired = true)]
		ChartProperties chartProperties;
		
		/// <summary>
		/// Unique ID for the instance of the project.
		/// </summary>
		[DataMember(IsRequired = true)]
		Guid id;
		
		/// <summary>
		/// The model rig of the project.
		/// </summary>
		[DataMember(Name = "mr", IsRequired = false)]
		ModelRig modelRig;

		/// <summary>
		/// Name of the project.
		/// </summary>
		[DataMember(IsRequired = true)]
		string name;

		/// <summary>
		/// Contains all shows added into the project.
		/// </summary>
		[DataMember(IsRequired = true)]
		ObservableCollection<Show> shows;
		
		/// <summary>
		/// Initialises a new object of class <see cref="Project"/>.
		/// </summary>
		/// <param name="name">Name of the project.</param>
		public Project(string name = null, AxisProperties axisProperties = null, ChartProperties chartProperties = null)
		{
			// Each new project gets its own id. A blank or whitespace name falls back to the
			// default before it reaches the Name setter, so building a project never opens the
			// error dialog.
			id = Guid.NewGuid();
			Name = name != null && !string.IsNullOrWhiteSpace(name) ? name : CyreNia.Localization.UIStrings.DefaultProjectPropertyName;
			// Fresh property objects are always built here, from the passed ones when given; a
			// null argument still yields an instance.
			this.axisProperties = new AxisProperties(axisProperties);
			this.chartProperties = new ChartProperties(chartProperties);
			axes = new ObservableCollection<Axis>();
			shows = new ObservableCollection<Show>();
			// DataContractSerializer does not run constructors. A file without "ag" therefore
			// leaves this field null after loading, which is why AxisGroups creates it on demand.
			axisGroups = new ObservableCollection<AxisGroup>();
		}
		
		/// <summary>
		/// Gets the default behaviour of each axis when new ones are added.
		/// </summary>
		public AxisProperties AxisProperties
		{
			get { return axisProperties; }
			private set
			{
				if (value == null)
					value = new AxisProperties(null);
				Set(ref axisProperties, value);
			}
		}

		/// <summary>
		/// Gets the properties of the axis and record chart.
		/// </summary>
		[ReadOnly(true)]
		[LocalizedCategory("CategoryProperties")]
		[LocalizedDisplay("ChartPropertiesDisplay")]
		[LocalizedDescription("ChartPropertiesDescription")]
		public ChartProperties ChartProperties
		{
			get { return chartProperties; }
			private set
			{
				if (value == null)
					value = new ChartProperties(null);
				Set(ref chartProperties, value);
			}
		}

		
		/// <summary>
		/// Gets a collection of axes added into the project.
		/// </summary>
		[Browsable(false)]
		public ObservableCollection<Axis> Axes
		{
			get
			{
				// When the field is null, the empty collection returned here is not stored, unlike
				// AxisGroups and ModelRig.
				return axes ?? new ObservableCollection<Axis>();
			}
			set
			{
				// Through this setter the field never becomes null.
				if (value == null)
					value = new ObservableCollection<Axis>();
				Set(ref axes, value);
			}
		}

		/// <summary>
		/// Gets a collection of shows added into the project.
		/// </summary>
		[Browsable(false)]
		public ObservableCollection<Show> Shows
		{
			get
			{
				return shows ?? new ObservableCollection<Show>();
			}
			set
			{
				if (value == null)
					value = new ObservableCollection<Show>();
				Set(ref shows, value);
			}
		}

		/// <summary>
		/// Gets the collection of axis groups.
		/// </summary>
		[Browsable(false)]
		public ObservableCollection<AxisGroup> AxisGroups
		{
			// Created and kept on first read, because "ag" is optional and older files load with
			// it null.
			get { return axisGroups ?? (axisGroups = new ObservableCollection<AxisGroup>()); }
		}

		/// <summary>
		/// The project's model rig, created on first use.
		/// </summary>
		[Browsable(false)]
		public ModelRig ModelRig
		{
			// Same as AxisGroups: "mr" is optional, so the rig is created and kept on first read.
			get { return modelRig ?? (modelRig = new ModelRig()); }
		}

		/// <summary>
		/// Removes the axis from every group that remembers it, and from the model rig.
		/// </summary>
		/// <param name="axisId">The axis being removed.</param>
		/// <returns>True if anything changed.</returns>
		public bool ForgetAxis(Guid axisId)
		{
			bool changed = false;
			// Using the properties creates the groups and rig on older projects. `|=` rather than
			// `||` keeps every group visited after the first change.
			foreach (AxisGroup group in AxisGroups)
				changed |= group.Forget(axisId);
			changed |= ModelRig.ForgetAxis(axisId);
			return changed;
		}

		/// <summary>
		/// Drops rig models left for axes since removed, for whatever reason the axis went.
		/// </summary>
		/// <returns>True if anything changed.</returns>
		public bool PruneModelRig()
		{
			// Only rig models whose axis id is in the current Axes set are meant to stay.
			return ModelRig.Prune(new HashSet<Guid>(Axes.Select(x => x.Id)));
		}

		/// <summary>
		/// Drops group memberships for axes since removed, for whatever reason the axis went.
		/// </summary>
		/// <returns>True if anything changed.</returns>
		public bool PruneAxisGroups()
		{
			HashSet<Guid> axisIds = new HashSet<Guid>(Axes.Select(x => x.Id));
			bool changed = false;
			foreach (AxisGroup group in AxisGroups)
				changed |= group.Prune(axisIds);
			return changed;
		}

		/// <summary>
		/// Gets the unique ID for the instance of the project.
		/// </summary>
		[Browsable(false)]
		public Guid Id
		{
			get { return id; }
			private set { id = value; }
		}

		/// <summary>
		/// Gets or sets the name of the project.
		/// </summary>
		[LocalizedCategory("CategoryProperties")]
		[LocalizedDisplay("ProjectPropertyNameDisplay")]
		[LocalizedDescription("ProjectPropertyNameDescription")]
		public string Name
		{
			get { return name; }
			set
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					// A blank or whitespace value shows an error and returns. The previous name
					// stays and no change notification is raised.
					IDialogService dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
					dialogService.MessageDialog(ErrorStrings.ProjectNameEmpty, MessageKind.Error);
					return;
				}
				Set(ref name, value);
			}
		}

		/// <summary>
		/// Fills in anything an older project file is lacking, now the whole data tree is in.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// Runs once the whole graph is read. "axes" is required in the contract, so a file
			// lacking it fails to load before reaching here.
			AxisColours.FillMissing(axes);
		}

		/// <summary>
		/// Constructs a new memento instance from this collection object, unlinked
		/// from its source object.
		/// </summary>
		/// <returns>Constructed project memento.</returns>
		public ProjectMemento CreateMemento()
		{
			return new ProjectMemento(this);
		}
	}
}
