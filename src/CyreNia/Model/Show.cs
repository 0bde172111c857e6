using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// A show: one profile for each axis of the project, with the take each axis follows, and what
	/// goes with them (the media it plays to, the AI helper's history).
	/// </summary>
	[DataContract(Namespace = "")]
	public partial class Show : ObservableObject
	{
		[DataMember(Name = "id", IsRequired = true)]
		private Guid id;

		[DataMember(Name = "n", IsRequired = false)]
		private string name;

		[DataMember(Name = "p", IsRequired = false)]
		private ObservableCollection<Profile> profiles;

		[DataMember(Name = "m", IsRequired = false, EmitDefaultValue = false)]
		private string mediaLocation;

		[DataMember(Name = "ai", IsRequired = false, EmitDefaultValue = false)]
		private AiHistory aiHistory;

		/// <summary>
		/// Initialises a new show with an empty profile for each axis of the project. The show is not
		/// added to the project.
		/// </summary>
		/// <param name="project">The project whose axes the show has.</param>
		/// <param name="name">Name of the show.</param>
		public Show(Project project, string name)
		{
			id = Guid.NewGuid();
			this.name = name ?? string.Empty;
			profiles = new ObservableCollection<Profile>();
			if (project != null)
			{
				foreach (Axis axis in project.Axes.Where(a => a != null))
					profiles.Add(new Profile(axis, this));
			}
			profiles.CollectionChanged += Profiles_CollectionChanged;
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (profiles == null)
				profiles = new ObservableCollection<Profile>();
			foreach (Profile profile in profiles)
				profile.AssociatedShow = this;
			profiles.CollectionChanged += Profiles_CollectionChanged;
		}

		/// <summary>
		/// Gets the unique ID of the show.
		/// </summary>
		public Guid Id
		{
			get { return id; }
		}

		/// <summary>
		/// Gets or sets the name of the show.
		/// </summary>
		public string Name
		{
			get { return name ?? string.Empty; }
			set { Set(ref name, value, "Name"); }
		}

		/// <summary>
		/// Gets the show's profiles, one for each axis.
		/// </summary>
		public ObservableCollection<Profile> Profiles
		{
			get { return profiles; }
		}

		/// <summary>
		/// Gets the length of the show, in seconds: the end of its longest take.
		/// </summary>
		public double MaxX
		{
			get { return profiles.Count == 0 ? 0d : profiles.Max(p => p.MaxX); }
		}

		/// <summary>
		/// Gets or sets the media file the show plays to.
		/// </summary>
		public string MediaLocation
		{
			get { return mediaLocation ?? string.Empty; }
			set { Set(ref mediaLocation, string.IsNullOrEmpty(value) ? null : value, "MediaLocation"); }
		}

		/// <summary>
		/// Gets or sets what the AI helper was asked for the show.
		/// </summary>
		public AiHistory AiHistory
		{
			get { return aiHistory; }
			set { Set(ref aiHistory, value, "AiHistory"); }
		}

		/// <summary>
		/// Runs each axis of the show whose motor is connected to its <see cref="Axis.TargetPosition"/>.
		/// </summary>
		public void ShowRunToPosition()
		{
			foreach (Axis axis in profiles.Select(p => p.Axis).Where(a => a != null && a.IsConnected).Distinct())
				axis.AxisRunToPosition();
		}

		/// <summary>
		/// Links each profile to its axis among the project's, as a show read from a file has them by ID.
		/// </summary>
		internal void LinkAxes(IEnumerable<Axis> axes)
		{
			foreach (Profile profile in profiles)
				profile.Link(axes.FirstOrDefault(a => a != null && a.Id == profile.AxisId));
		}

		/// <summary>
		/// Gives the show an empty profile for a new axis.
		/// </summary>
		internal Profile AddProfile(Axis axis)
		{
			Profile profile = new Profile(axis, this);
			profiles.Add(profile);
			return profile;
		}

		/// <summary>
		/// Takes out the profiles of an axis.
		/// </summary>
		internal void RemoveProfiles(Guid axisId)
		{
			foreach (Profile profile in profiles.Where(p => p.AxisId == axisId).ToList())
				profiles.Remove(profile);
		}

		private void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Move)
				return;
			if (e.NewItems != null)
			{
				foreach (Profile profile in e.NewItems)
					profile.AssociatedShow = this;
			}
			if (e.OldItems != null)
			{
				foreach (Profile profile in e.OldItems)
				{
					if (profile.AssociatedShow == this)
						profile.AssociatedShow = null;
					profile.Link(null);
				}
			}
		}
	}
}
