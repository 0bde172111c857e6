using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
  // the serialised form of joints as a group.  contains data for working them in the scene
  [DataContract(Namespace = "", Name = "CyreNiaModelRigV1")]
  public class ModelRig : ObservableObject
  {
    [DataMember(Name = "f", IsRequired = false)] // filename of model
    string modelFile;
    /// <summary>
    /// never returns null; the stored field may be null
    /// </summary>
    public string ModelFile { get { return modelFile ?? string.Empty; } set { Set(ref modelFile, value, "ModelFile"); } }

    // a specific model to take the mates from, instead of the model itself
    [DataMember(Name = "mf", IsRequired = false, EmitDefaultValue = false)]
    string matesFrom;
    // the filename they come from - the explicit one, or the model itself if not
    public string MatesFrom { get { return matesFrom ?? string.Empty; } set { Set(ref matesFrom, string.IsNullOrEmpty(value) ? null : value, "MatesFrom"); } }
    /// <summary>
    /// empty MatesFrom means the mates come from the model file itself
    /// </summary>
    public string MatesModel { get { return MatesFrom.Length > 0 ? MatesFrom : ModelFile; } }

    // the viewpoint in the main scene
    [DataMember(Name = "vw", IsRequired = false, EmitDefaultValue = false)]
    RigView view;
    public RigView View { get { return view; } set { Set(ref view, value, "View"); } }

    // the units the model was made in
    [DataMember(Name = "u", IsRequired = false)]
    ModelUnits units;
    public ModelUnits Units 
    {
      get { return units; } 
      set 
      { 
        // remember the effective unit first; clearing lengthUnit below makes LengthUnit fall back
        // to the default for the new units system, and LengthUnit is raised only if that effective
        // value really moved
        ModelLengthUnit before = LengthUnit;
        lengthUnit = 0;
        Set(ref units, value, "Units");
        if (LengthUnit != before)
          RaisePropertyChanged("LengthUnit");
      } 
    }

    // the exact unit chosen in the dialog - which units may differ within a unit system
    [DataMember(Name = "lu", IsRequired = false, EmitDefaultValue = false)]
    int lengthUnit;
    // the stored exact unit, or the one that goes with the units system when none is stored
    public ModelLengthUnit LengthUnit
    {
      get
      {
        // only 1 to 4 count as stored; 0 or any other number falls back to the units system
        if (lengthUnit >= 1 && lengthUnit <= 4)
          return (ModelLengthUnit)lengthUnit;
        return units == ModelUnits.Millimetres ? ModelLengthUnit.Millimetres : ModelLengthUnit.Metres;
      }
      set
      {
        // when nothing is stored (0) an equal value still gets stored, pinning the unit without
        // raising a change
        if (value == LengthUnit && lengthUnit != 0)
          return;
        // worked out before lengthUnit is written, since LengthUnit reads that field
        bool changed = value != LengthUnit;
        lengthUnit = (int)value;
        // Set on the field rather than the Units setter, which would clear the lengthUnit just
        // stored
        if (units != value.Nearest())
          Set(ref units, value.Nearest(), "Units");
        if (changed)
          RaisePropertyChanged("LengthUnit");
        // an inches reading follows the length unit - keep its flag in step
        if (changed && Lengths == RigLengths.FollowModel)
          RaisePropertyChanged("ShowsInches");
      }
    }

    // which way is up, for the near-vertical axis option
    [DataMember(Name = "up", IsRequired = false)]
    ModelUp up;
    public ModelUp Up { get { return up; } set { Set(ref up, value, "Up"); } }

    // the name the first model is shown under
    [DataMember(Name = "m1n", IsRequired = false, EmitDefaultValue = false)]
    string firstName;
    /// <summary>
    /// whitespace is stored as null and reads back as empty
    /// </summary>
    public string FirstName { get { return firstName ?? string.Empty; } set { Set(ref firstName, string.IsNullOrWhiteSpace(value) ? null : value, "FirstName"); } }

    // the units the lengths are read back in - the model's own, or a fixed one
    [DataMember(Name = "dl", IsRequired = false, EmitDefaultValue = false)]
    int lengths;
    public RigLengths Lengths
    {
      // only 1 and 2 are stored choices; anything else reads as FollowModel
      get { return lengths == 1 || lengths == 2 ? (RigLengths)lengths : RigLengths.FollowModel; }
      set
      {
        // compares the stored number, so an unknown stored value read as FollowModel is still
        // replaced by an explicit FollowModel
        if ((int)value == lengths)
          return;
        // taken before writing lengths, to raise ShowsInches only when the reading really flips
        bool before = ShowsInches;
        lengths = (int)value;
        RaisePropertyChanged("Lengths");
        if (ShowsInches != before)
          RaisePropertyChanged("ShowsInches");
      }
    }
    // reading lengths as inches - always so, or when following an imperial length unit
    public bool ShowsInches { get { return Lengths == RigLengths.Inches || Lengths == RigLengths.FollowModel && LengthUnit.IsImperial(); } }

    // pieces hidden by the flatten view
    [DataMember(Name = "h", IsRequired = false)]
    ObservableCollection<string> hiddenParts;
    /// <summary>
    /// made on first read, so a file without this entry still yields an empty list
    /// </summary>
    public ObservableCollection<string> HiddenParts { get { return hiddenParts ?? (hiddenParts = new ObservableCollection<string>()); } }

    // one entry per rigid body
    [DataMember(Name = "b", IsRequired = false)]
    ObservableCollection<RigBody> bodies;
    public ObservableCollection<RigBody> Bodies { get { return bodies ?? (bodies = new ObservableCollection<RigBody>()); } }

    // how bodies connect
    [DataMember(Name = "j", IsRequired = false)]
    ObservableCollection<RigJoint> joints;
    public ObservableCollection<RigJoint> Joints { get { return joints ?? (joints = new ObservableCollection<RigJoint>()); } }

    // joints follow the model's existing mates for the body makeup
    [DataMember(Name = "mt", IsRequired = false)]
    bool useMates;
    public bool UseMates { get { return useMates; } set { Set(ref useMates, value, "UseMates"); } }

    // mate-axis animation
    [DataMember(Name = "md", IsRequired = false)]
    ObservableCollection<MateDrive> mateDrives;
    public ObservableCollection<MateDrive> MateDrives { get { return mateDrives ?? (mateDrives = new ObservableCollection<MateDrive>()); } }

    // the drive for a mate key, or null where the mate isn't driven
    public MateDrive MateDrive(string mateKey) { return MateDrives.FirstOrDefault(d => d.MateKey == mateKey); }

    // named piece collections - not written while none are defined
    [DataMember(Name = "pg", IsRequired = false, EmitDefaultValue = false)]
    ObservableCollection<RigPartGroup> partGroups;
    public ObservableCollection<RigPartGroup> PartGroups { get { return partGroups ?? (partGroups = new ObservableCollection<RigPartGroup>()); } }

    // cables and their anchors
    [DataMember(Name = "cb", IsRequired = false, EmitDefaultValue = false)]
    ObservableCollection<RigCable> cables;
    public ObservableCollection<RigCable> Cables { get { return cables ?? (cables = new ObservableCollection<RigCable>()); } }

    // copy the whole setup from another rig
    public void TakeSetupFrom(ModelRig other)
    {
      if (other == null || other == this)
        return;
      if (ModelFile != other.ModelFile)
        ModelFile = other.ModelFile;
      // fields set directly and both raised, because the Units setter would wipe the copied
      // lengthUnit; a 0 (none stored) is copied as is
      if (units != other.units || lengthUnit != other.lengthUnit)
      {
        units = other.units;
        lengthUnit = other.lengthUnit;
        RaisePropertyChanged("Units");
        RaisePropertyChanged("LengthUnit");
      }
      if (Up != other.Up)
        Up = other.Up;
      if (UseMates != other.UseMates)
        UseMates = other.UseMates;
      if (MatesFrom != other.MatesFrom)
        MatesFrom = other.MatesFrom;
      if (FirstName != other.FirstName)
        FirstName = other.FirstName;
      if (Lengths != other.Lengths)
        Lengths = other.Lengths;
      // the setter only ever raises the number, so numbers used on either rig stay used
      LastModelNumber = other.lastModelNumber;
      if (!HiddenParts.SequenceEqual(other.HiddenParts))
        Replace(HiddenParts, other.HiddenParts);
      // each entry compared as key and name joined by a control character, so equal pairs match
      // whatever the instances and "a"+"bc" differs from "ab"+"c"
      if (!PartNames.Select(n => n.Key + "\x1" + n.Name).SequenceEqual(other.PartNames.Select(n => n.Key + "\x1" + n.Name)))
        Replace(PartNames, other.PartNames);
      if (!GroupNames.Select(n => n.Key + "\x1" + n.Name).SequenceEqual(other.GroupNames.Select(n => n.Key + "\x1" + n.Name)))
        Replace(GroupNames, other.GroupNames);
      Replace(PartGroups, other.PartGroups);
      Replace(MateOverrides, other.MateOverrides);
      Replace(MateDrives, other.MateDrives);
      Replace(Models, other.Models);
      Replace(Cables, other.Cables);
      Replace(Bodies, other.Bodies);
      Replace(Joints, other.Joints);
    }

    // make a list hold exactly what another one holds
    static void Replace<T>(ObservableCollection<T> mine, IEnumerable<T> theirs)
    {
      // copied before clearing, so a lazily read source over this list still yields its entries;
      // removing one at a time from the end raises a Remove for each rather than a single Reset
      List<T> copy = theirs.ToList();
      for (int i = mine.Count - 1; i >= 0; i--)
        mine.RemoveAt(i);
      foreach (T entry in copy)
        mine.Add(entry);
    }

    // the names given to pieces, keyed by the piece
    [DataMember(Name = "pnm", IsRequired = false, EmitDefaultValue = false)]
    ObservableCollection<RigPartName> partNames;
    public ObservableCollection<RigPartName> PartNames { get { return partNames ?? (partNames = new ObservableCollection<RigPartName>()); } }

        // the name a piece carries, or null where the rig doesn't name it
        public string PartNameOf(string key)
        {
            // no list yet means no names, and the list isn't made just to look
            if (partNames == null || key == null)
                return null;
            RigPartName entry = partNames.FirstOrDefault(p => p.Key == key);
            return entry == null ? null : entry.Name;
        }

        // set, replace or remove the name a piece carries - empty removes it
        public void SetPartName(string key, string name)
        {
            SetName(PartNames, key, name);
        }

        // named group labels - panel display only
        [DataMember(Name = "gnm", IsRequired = false, EmitDefaultValue = false)]
        ObservableCollection<RigPartName> groupNames;
        public ObservableCollection<RigPartName> GroupNames { get { return groupNames ?? (groupNames = new ObservableCollection<RigPartName>()); } }

        // the name a part group carries, or null where the rig doesn't name it
        public string GroupNameOf(string key)
        {
            if (groupNames == null || key == null)
                return null;
            RigPartName entry = groupNames.FirstOrDefault(p => p.Key == key);
            return entry == null ? null : entry.Name;
        }

        // set, replace or remove the label a part group carries - empty removes it
        public void SetGroupName(string key, string name)
        {
            SetName(GroupNames, key, name);
        }

        // change one name entry by its key
        static void SetName(ObservableCollection<RigPartName> names, string key, string name)
        {
            // a null or empty key changes nothing
            if (string.IsNullOrEmpty(key))
                return;
            // the name is trimmed, so a null or whitespace-only name removes the entry
            name = (name ?? string.Empty).Trim();
            RigPartName existing = names.FirstOrDefault(p => p.Key == key);
            if (name.Length == 0)
            {
                if (existing != null)
                    names.Remove(existing);
            }
            else if (existing == null)
                names.Add(new RigPartName(key, name));
            else if (existing.Name != name)
                // the old entry is replaced rather than renamed in place
                names[names.IndexOf(existing)] = new RigPartName(key, name);
        }

        // which models the file holds - absent when there's only the first one
        [DataMember(Name = "ms", IsRequired = false, EmitDefaultValue = false)]
        ObservableCollection<RigModel> models;
        public ObservableCollection<RigModel> Models { get { return models ?? (models = new ObservableCollection<RigModel>()); } }

        // pick up a new one, on the end
        public RigModel AddModel(string file, string name = null)
        {
            RigModel model = NewModel(file, name);
            Models.Add(model);
            return model;
        }

        // a new model numbered after every earlier one, not yet in the list
        public RigModel NewModel(string file, string name = null)
        {
            // worked example: nothing used yet gives max(1, 1) + 1 = 2, as number 1 is the first
            // model; lastModelNumber 5 with models up to 3 gives 6. The number counts as used even
            // if the model is never added
            int number = Math.Max(Math.Max(lastModelNumber, 1), Models.Count == 0 ? 1 : Models.Max(m => m.Number)) + 1;
            lastModelNumber = number;
            return new RigModel(number, file, name);
        }

        // the last number ever used - kept so a removed model's number isn't handed out again
        [DataMember(Name = "mk", IsRequired = false, EmitDefaultValue = false)]
        int lastModelNumber;
        public int LastModelNumber
        {
            // never below 1, the first model's number
            get { return Math.Max(Math.Max(lastModelNumber, 1), Models.Count == 0 ? 1 : Models.Max(m => m.Number)); }
            // only ever raises the stored number, never lowers it
            set { lastModelNumber = Math.Max(lastModelNumber, value); }
        }

        // add a model under a given number - null for a number below 2 or one already in use
        public RigModel AddModel(int number, string file, string name = null)
        {
            // numbers below 2 belong to the first model
            if (number < 2 || Model(number) != null)
                return null;
            RigModel model = new RigModel(number, file, name);
            lastModelNumber = Math.Max(lastModelNumber, number);
            Models.Add(model);
            return model;
        }

        // the model with a given number, or null
        public RigModel Model(int number)
        {
            // reads the field so a lookup doesn't make the list
            return models == null ? null : models.FirstOrDefault(m => m.Number == number);
        }

        // the keys that belong to one model by its number - that model's own prefixed keys, or on the first model every key
        // that no added model carries
        public static Func<string, bool> KeysOfModel(int number)
        {
            // the first model's keys are every non-null key that isn't an added model's key
            if (number <= 1)
                return key => key != null && !RigModel.IsAddedKey(key);
            string prefix = RigModel.PrefixOf(number);
            return key => key != null && key.StartsWith(prefix, StringComparison.Ordinal);
        }

        // what removing one model would take: the bodies made only of its pieces and the empty bodies left hanging on them,
        // the joints moving or resting on those, the cables anchored only there (or inside the model, as the caller judges),
        // and the groups made only of its pieces
        public RigRemoval RemovalOf(int number, Func<RigCableAnchor, bool> insideModel = null)
        {
            Func<string, bool> its = ModelRig.KeysOfModel(number);
            // only bodies with pieces, all of them this model's, start the set; empty bodies are
            // judged in the loop below
            HashSet<Guid> going = new HashSet<Guid>(Bodies.Where(b => b.Parts.Count > 0 && b.Parts.All(its)).Select(b => b.Id));
            bool grew = going.Count > 0;
            // repeat until nothing more is added; the set only grows and bodies are finite, so it
            // stops
            while (grew)
            {
                grew = false;
                foreach (RigBody body in Bodies.Where(b => b.Parts.Count == 0 && !going.Contains(b.Id)).ToList())
                {
                    // the bodies joined to this empty one - if all of them go, it goes too
                    List<Guid> under = Joints.Where(j => j.ChildBody == body.Id).Select(j => j.ParentBody)
                                             .Concat(Joints.Where(j => j.ParentBody == body.Id).Select(j => j.ChildBody))
                                             .Where(o => o != body.Id).ToList();
                    // an empty body goes when at least one body joined to it goes and every other
                    // one goes too or is Guid.Empty; an empty body with no joints never goes
                    if (under.Any(going.Contains) && under.All(o => o == Guid.Empty || going.Contains(o)))
                    {
                        going.Add(body.Id);
                        grew = true;
                    }
                }
            }
            RigRemoval removal = new RigRemoval(going);
            foreach (RigBody body in Bodies.Where(b => going.Contains(b.Id)))
                removal.Bodies.Add(body);
            foreach (RigJoint joint in Joints)
            {
                // && binds first: a joint goes when its child goes, or when its parent goes unless
                // it is the first joint moving its child; that one stays, and RemoveBody later
                // sets its parent to Guid.Empty
                if (going.Contains(joint.ChildBody) || going.Contains(joint.ParentBody) && JointMoving(joint.ChildBody) != joint)
                    removal.Joints.Add(joint);
            }
            foreach (RigCable cable in Cables)
            {
                // a cable with no anchors never goes
                if (cable.Anchors.Count == 0)
                    continue;
                // a cable goes when every anchor is on a going body, or on no body but inside the model
                if (cable.Anchors.All(a => going.Contains(a.Body) || Body(a.Body) == null && insideModel != null && insideModel(a)))
                    removal.Cables.Add(cable);
            }
            foreach (RigPartGroup group in PartGroups.Where(g => g.Parts.Count > 0 && g.Parts.All(its)))
                removal.Groups.Add(group);
            return removal;
        }

        // take one model off again - with everything its removal covers and every key that belonged to it
        public void RemoveModel(RigModel model, RigRemoval removal = null)
        {
            if (model == null || !Models.Contains(model))
                return;
            // with no removal given, insideModel is left unset, so only cables anchored wholly on
            // going bodies go
            Take(removal ?? RemovalOf(model.Number));
            Models.Remove(model);
            // after Take, so the bodies that stay lose only this model's pieces and keep the rest
            ForgetKeys(KeysOfModel(model.Number));
        }

        // take the first model off again - its bodies, its pieces, the joints moving them and its keys; nothing of another model's goes with it
        public void RemoveFirstModel(RigRemoval removal = null)
        {
            // no first model is loaded
            if (ModelFile.Length == 0)
                return;
            Take(removal ?? RemovalOf(1));
            ForgetKeys(KeysOfModel(1));
            // pin what is shown now, since LengthUnit is reset below and a following reading would
            // jump from inches to millimetres or back
            if (Lengths == RigLengths.FollowModel)
                Lengths = ShowsInches ? RigLengths.Inches : RigLengths.Millimetres;
            LengthUnit = ModelLengthUnit.Millimetres;
            MatesFrom = string.Empty;
            FirstName = string.Empty;
            ModelFile = string.Empty;
        }

        // carry out a removal - its cables, joints, bodies and groups go, and the remaining cables anchored on a going body
        // keep those anchors loose, on no body
        void Take(RigRemoval removal)
        {
            // going cables go first, so the loosening step at the end only touches cables that
            // stay
            foreach (RigCable cable in removal.Cables)
                Cables.Remove(cable);
            // joints before bodies; RemoveBody also removes a removed body's child joints, and
            // RemoveJoint ignores any already gone
            foreach (RigJoint joint in removal.Joints)
                RemoveJoint(joint);
            foreach (RigBody body in removal.Bodies)
                RemoveBody(body);
            foreach (RigPartGroup group in removal.Groups)
                PartGroups.Remove(group);
            // anchors keep their X, Y and Z and lose only their body
            foreach (RigCable cable in Cables.Where(c => c.Anchors.Any(a => removal.Goes(a.Body))).ToList())
                cable.SetAnchors(cable.Anchors.Select(a => removal.Goes(a.Body) ? new RigCableAnchor(Guid.Empty, a.X, a.Y, a.Z) : a).ToList());
        }

        // forget the keys of the things taken off - in bodies, groups, hidden pieces, names, mate drives, overrides and the
        // joints' picks
        void ForgetKeys(Func<string, bool> its)
        {
            foreach (RigBody body in Bodies)
            {
                // ToList so the collection isn't changed while it is being enumerated; the same
                // holds for each loop below
                foreach (string key in body.Parts.Where(its).ToList())
                    body.Parts.Remove(key);
            }
            foreach (RigPartGroup group in PartGroups)
            {
                foreach (string key in group.Parts.Where(its).ToList())
                    group.Parts.Remove(key);
            }
            foreach (string key in HiddenParts.Where(its).ToList())
                HiddenParts.Remove(key);
            foreach (RigPartName name in PartNames.Where(n => its(n.Key)).ToList())
                PartNames.Remove(name);
            foreach (RigPartName name in GroupNames.Where(n => its(n.Key)).ToList())
                GroupNames.Remove(name);
            foreach (MateDrive drive in MateDrives.Where(d => its(d.MateKey)).ToList())
                MateDrives.Remove(drive);
            foreach (MateOverride over in MateOverrides.Where(o => its(o.MateKey)).ToList())
                MateOverrides.Remove(over);
            foreach (RigJoint joint in Joints)
            {
                // the joint stays; only its pick is cleared
                if (its(joint.PickedPart))
                    joint.PickedPart = string.Empty;
                if (its(joint.SecondPickedPart))
                    joint.SecondPickedPart = string.Empty;
            }
        }

        // which group owns a piece - at most one
        public RigPartGroup PartGroupOf(string partKey)
        {
            // the first group holding it; MoveToGroup keeps a piece in at most one
            return partGroups == null ? null : partGroups.FirstOrDefault(g => g.Parts.Contains(partKey));
        }

        // put a piece in one group and out of every other
        public void MoveToGroup(string partKey, RigPartGroup group)
        {
            // a null group takes the piece out of every group
            foreach (RigPartGroup other in PartGroups)
            {
                if (other != group)
                    other.Parts.Remove(partKey);
            }
            // the piece isn't added twice
            if (group != null && !group.Parts.Contains(partKey))
                group.Parts.Add(partKey);
        }

        // the first joint moving a body, or null if none does
        public RigJoint JointMoving(Guid bodyId)
        {
            // Guid.Empty stands for no body, and nothing counts as moving it
            return bodyId == Guid.Empty ? null : Joints.FirstOrDefault(j => j.ChildBody == bodyId);
        }

        // the body with the given id, or null
        public RigBody Body(Guid id)
        {
            return id == Guid.Empty ? null : Bodies.FirstOrDefault(b => b.Id == id);
        }

        // the body that holds a piece, or null if it is loose in the model
        public RigBody BodyOf(string partKey)
        {
            return Bodies.FirstOrDefault(b => b.Parts.Contains(partKey));
        }

        // every joint that drives a body - the leader first, then any others in order - or none if the body is fixed
        public System.Collections.Generic.IList<RigJoint> JointsOf(Guid bodyId)
        {
            if (bodyId == Guid.Empty)
                return new System.Collections.Generic.List<RigJoint>();
            return Joints.Where(j => j.ChildBody == bodyId).ToList();
        }

        // the joints after the first - none in the common case
        public System.Collections.Generic.IList<RigJoint> ExtraJoints(Guid bodyId)
        {
            return JointsOf(bodyId).Skip(1).ToList();
        }

        // put a piece in one body and out of every other - a piece is in one body or none
        public void MovePart(string partKey, RigBody body)
        {
            foreach (RigBody other in Bodies)
            {
                if (other != body)
                    other.Parts.Remove(partKey);
            }
            // a null body leaves the piece loose, in no body
            if (body != null && !body.Parts.Contains(partKey))
                body.Parts.Add(partKey);
        }

        // take a body out, and clear any joint's link to it
        public void RemoveBody(RigBody body)
        {
            // nothing happens when the body isn't in the rig
            if (body == null || !Bodies.Remove(body))
                return;
            // ToList since RemoveJoint changes Joints during the loop
            foreach (RigJoint joint in Joints.Where(j => j.ChildBody == body.Id).ToList())
                RemoveJoint(joint);
            // joints resting on the body stay but rest on no body; only a property changes, so no
            // copy is needed here
            foreach (RigJoint joint in Joints.Where(j => j.ParentBody == body.Id))
                joint.ParentBody = Guid.Empty;
        }

        // take a joint out of the document, and free any joint that followed it - a joint following a removed one
        // would never match a valid target if that id were left behind
        public void RemoveJoint(RigJoint joint)
        {
            if (joint == null || !Joints.Remove(joint))
                return;
            // a freed follower also becomes passive
            foreach (RigJoint other in Joints.Where(j => j.FollowsJoint == joint.Id))
            {
                other.FollowsJoint = Guid.Empty;
                other.Passive = true;
            }
        }

        // the joint with the given id, or null
        public RigJoint Joint(Guid id)
        {
            return id == Guid.Empty ? null : Joints.FirstOrDefault(j => j.Id == id);
        }

        // whether making a joint follow the given leader would close a loop of followers
        public bool WouldLoop(RigJoint follower, Guid leader)
        {
            HashSet<Guid> seen = new HashSet<Guid>();
            RigJoint current = Joint(leader);
            // seen stops the walk on a loop already among other joints, which then reads as no
            // loop; a leader equal to the follower reads as a loop
            while (current != null && seen.Add(current.Id))
            {
                if (current.Id == follower.Id)
                    return true;
                // the walk ends at a joint that follows nothing
                current = current.IsFollowing ? Joint(current.FollowsJoint) : null;
            }
            return false;
        }

        // per-mate overrides of what the model's file says
        [DataMember(Name = "mo", IsRequired = false, EmitDefaultValue = false)]
        ObservableCollection<MateOverride> mateOverrides;
        public ObservableCollection<MateOverride> MateOverrides { get { return mateOverrides ?? (mateOverrides = new ObservableCollection<MateOverride>()); } }
        // the override for a mate key, or null where the model keeps it as it comes from file
        public MateOverride MateOverride(string mateKey) { return mateOverrides == null ? null : mateOverrides.FirstOrDefault(o => o.MateKey == mateKey); }

        // the AI history kept with the rig
        [DataMember(Name = "aih", IsRequired = false, EmitDefaultValue = false)]
        RigAiHistory aiHistory;
        public RigAiHistory AiHistory { get { return aiHistory; } set { Set(ref aiHistory, value, "AiHistory"); } }

        // forget an axis the joints and drives were set to
        public bool ForgetAxis(Guid axisId) { return axisId != Guid.Empty && Unlink(a => a == axisId); }

        // unlink every axis that is not among the given ones
        public bool Prune(ICollection<Guid> axisIds) { return Unlink(a => !axisIds.Contains(a)); }
        bool Unlink(Func<Guid, bool> gone)
        {
            // true when at least one reference was cleared; links already at Guid.Empty are left
            // alone
            bool changed = false;
            // clear each reference to an axis that's gone
            foreach (RigJoint joint in Joints)
            {
                if (joint.AxisId != Guid.Empty && gone(joint.AxisId))
                {
                    joint.AxisId = Guid.Empty;
                    changed = true;
                }
                foreach (RigDrive drive in joint.Drives.Where(d => d.AxisId != Guid.Empty && gone(d.AxisId)))
                {
                    drive.AxisId = Guid.Empty;
                    changed = true;
                }
            }
            foreach (MateDrive drive in MateDrives)
            {
                if (drive.AxisId != Guid.Empty && gone(drive.AxisId))
                {
                    drive.AxisId = Guid.Empty;
                    changed = true;
                }
                foreach (RigDrive mover in drive.Drives.Where(d => d.AxisId != Guid.Empty && gone(d.AxisId)))
                {
                    mover.AxisId = Guid.Empty;
                    changed = true;
                }
            }
            return changed;
        }

        // a memento of the rig's current state
        public ModelRigMemento CreateMemento()
        {
            return new ModelRigMemento(this);
        }
    }
}
