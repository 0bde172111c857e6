using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;
using CyreNia.Properties;

namespace CyreNia.ViewModel
      {
      public partial class ModelViewModel : MyViewModelBase, IModelAiHost
            {
            /// <summary>
            /// Batches nest. Each BeginBatch must be paired with an EndBatch, because tree work is
            /// held back for as long as the count is above zero.
            /// </summary>
            void BeginBatch()
                  {
                  batch++;
                  }

            void EndBatch()
                  {
                  // Only the outermost EndBatch, the one that brings the count back to zero, runs
                  // the held-back work.
                  batch--;
                  if (batch != 0)
                        return;

                  // A wanted full Rebuild is run in place of the tree rebuild, and the tree
                  // rebuild is not run as well.
                  if (rebuildWanted)
                        Rebuild();
                  else if (treeWanted)
                        RebuildTree();
                  }

            void RebuildTree()
                  {
                  // Inside a batch the rebuild is only noted, so many changes in a row cost one
                  // rebuild when the batch ends.
                  if (batch > 0)
                        {
                        treeWanted = true;
                        return;
                        }

                  treeWanted = false;
                  // Read before the nodes are cleared, so the same row can be chosen again in the
                  // new tree.
                  var chosenIdentity = this.chosenIdentity;

                  nodes.Clear();
                  parents.Clear();
                  TreeRoots.Clear();
                  // mateNodes is not cleared like the other maps, so its nodes carry over into the
                  // new tree; their selection is reset here.
                  foreach (var mate in mateNodes.Values)
                        mate.IsSelected = false;
                  PartRows.Clear();
                  groupNodes.Clear();

                  // Rebuilt wholesale, so the nodes are thrown away rather than kept and re-matched.

                  foreach (var part in Parts)
                      {
                      var node = new PartNode(this, part);
                      // Later lookups build "part:" + key, which has to match the Identity a
                      // PartNode gives.
                      nodes[node.Identity] = node;
                      // A null parent marks a root, and this is where Choose's walk up the parents
                      // stops.
                      parents[node] = null;
                      PartRows.Add(node);
                      }

                  partEntries = BuildPartEntries();
                  PartGroupNode open = null;                                          // the user group the ruler files parts under

                  foreach (var entry in partEntries)
                      {
                      if (entry.IsGroup)
                            {
                            var group = new PartGroupNode(this, entry, !collapsed.Contains(PartGroupNode.IdentityOf(entry)));
                            groupNodes.Add(group);
                            // A header that is not a user group closes the open group, so parts
                            // after it are filed under no group.
                            open = entry.IsUserGroup ? group : null;
                            }
                      else if (nodes.TryGetValue("part:" + entry.Part.Key, out var node))
                          {
                          ((PartNode)node).Depth = entry.Depth;
                          // Only entries below the header (depth above zero) go into the open
                          // group. A depth-zero part after a group stays outside it.
                          if (open != null && entry.Depth > 0)
                                open.Parts.Add((PartNode)node);
                          }
                      }

                  // Subassemblies take their parts from their own key list, not from the order of
                  // the entries. A key with no part node is skipped.
                  foreach (var group in groupNodes.Where(g => g.IsSubassembly))
                        foreach (var key in group.Entry.Keys)
                              if (nodes.TryGetValue("part:" + key, out var node))
                                    group.Parts.Add((PartNode)node);

                  // This needs partEntries and groupNodes as built above.
                  RebuildPartList();

                  if (rig != null)
                      {
                      var modelNumbers = ModelNumbers();
                      // The models header only appears when there is at least one model.
                      if (modelNumbers.Count > 0)
                          {
                            var models = new ModelsNode(this);                        // every model, under one fixed header

                            Add(models, null);
                            foreach (var number in modelNumbers)
                                  Add(new ModelRowNode(this, ModelCardFor(number)), models);
                          }

                      MatesNode matesFolder = null;

                      // The mates folder appears when there are mates, or a status to show even
                      // with none.
                      if (HasMates || !string.IsNullOrEmpty(matesStatus))
                          {
                          matesFolder = new MatesNode(this);
                          Add(matesFolder, null);
                          }

                      foreach (var body in RigTree.ChildrenOf(rig, Guid.Empty))
                            AddBody(body, null);

                      if (UsesMates && solver != null)
                          {
                          // Drive colours start counting at the body count and wrap around the
                          // palette. With 5 bodies and 8 colours, the drives take colours 5, 6, 7,
                          // 0 and so on.
                          int paintedAs = rig.Bodies.Count;

                          foreach (var drive in solver.Drives.Where(d => !d.IsJoint))
                                Add(new DriveNode(this, drive, BodyPalette[paintedAs++ % BodyPalette.Length]), matesFolder);
                          }

                      if (matesFolder != null && mateNodes.Count > 0)
                          {
                          var list = new MateListNode(this, matesFolder, mateNodes.Count);

                          Add(list, matesFolder);
                          foreach (var node in mateNodes.Values)
                                Add(node, list);
                          }

                      var cables = new CablesNode(this);                              // the project's cables, under one fixed header

                      Add(cables, null);
                      foreach (var cable in rig.Cables)
                            Add(new CableNode(this, cable), cables);

                      // Ground counts the parts that are in no body and moved by no drive.
                      var ground = new GroundNode(this) { PartCount = Parts.Count(r => rig.BodyOf(r.Key) == null && !movedBy.ContainsKey(r.Key)) };
                          Add(ground, null);
                      }

                  // A row the user opened is always open. Bodies, the mates folder and the models
                  // header are open unless the user closed them. Every other row stays closed.
                  foreach (var node in nodes.Values)
                        node.IsExpanded = expanded.Contains(node.Identity) ||
                        ((node is BodyNode || node is MatesNode || node is ModelsNode) && !collapsed.Contains(node.Identity));

                  // The old selected node belongs to the discarded tree.
                  selectedNode = null;
                  // This reads as NoRow || (!Choose(old) && !Choose(first)). The notices below are
                  // raised only when no row was chosen, so bindings drop the old node.
                  if (chosenIdentity == NoRow || !Choose(chosenIdentity) && !Choose(FirstRow()))
                      {
                        foreach (var name in new[] { nameof(SelectedNode), nameof(SelectedPart), nameof(SelectedListRow),
                              nameof(ChosenDrive), nameof(HasChosenDrive), nameof(ChosenDot), nameof(NothingChosen) })
                              RaisePropertyChanged(name);
                      }

                  RefreshTargetChoices();
                  RaiseHangFrom();
                  ApplyTints();
                  RaisePropertyChanged(nameof(TreeRoots));
                  // Runs last, once the tree, targets and tints are current.
                  Ai?.Refresh();
            }

            // Part list views

            void RebuildPartList()
                  {
                  var flat = PartsFlat;
                  // Every part node learns whether the list is flat.
                  foreach (var part in nodes.Values.OfType<PartNode>())
                        part.Flat = flat;

                  var rows = flat ? FlatParts() : GroupedParts();
                  // If the rows that stay do not keep their relative order, the list is cleared
                  // and refilled. Shown A,B,C and wanted C,A: the kept order A,C differs from C,A,
                  // so everything is redone.
                  var wanted = new HashSet<RigTreeNode>(rows);
                  var shown = new HashSet<RigTreeNode>(PartList);

                  // Rows that stay keep their places as long as their order holds, so the list only moves where it changed.

                  if (!PartList.Where(wanted.Contains).SequenceEqual(rows.Where(shown.Contains)))
                        PartList.Clear();

                  // Removal runs backwards, so the indices not yet visited stay valid.
                  for (int i = PartList.Count - 1; i >= 0; i--)
                        if (!wanted.Contains(PartList[i]))
                              PartList.RemoveAt(i);

                  // After the removals, PartList is a subsequence of rows, so inserting at each
                  // mismatch yields rows exactly. With PartList A,C and rows A,B,C, B goes in at
                  // index 1.
                  for (int i = 0; i < rows.Count; i++)
                        if (i >= PartList.Count || !ReferenceEquals(PartList[i], rows[i]))
                              PartList.Insert(i, rows[i]);

                  RaisePropertyChanged(nameof(SelectedListRow));
                  RaisePropertyChanged(nameof(PartsFoundText));
                  RaisePropertyChanged(nameof(HasPartsFoundText));
                  }

            /// <summary>
            /// Group headers and their parts in entry order. The parts under a closed group are
            /// left out.
            /// </summary>
            List<RigTreeNode> GroupedParts()
                  {
                  var groups = groupNodes.ToDictionary(g => g.Entry);
                  var rows = new List<RigTreeNode>();
                  int closedAt = int.MaxValue;                                        // entries deeper than a closed group stay inside it

                  foreach (var entry in partEntries)
                        {
                        // A closed group at depth 0 hides the entries at depths 1 and 2 after it.
                        // The next entry at depth 0 or above shows again and resets closedAt.
                        if (entry.Depth > closedAt)
                              continue;

                        closedAt = int.MaxValue;
                        if (entry.IsGroup)
                              {
                              // A group entry with no node adds nothing and closes nothing.
                              if (groups.TryGetValue(entry, out var group))
                                    {
                                    rows.Add(group);
                                    if (!group.IsExpanded)
                                          closedAt = entry.Depth;
                                    }
                              }
                        else if (nodes.TryGetValue("part:" + entry.Part.Key, out var node))
                              rows.Add(node);
                        }

                  return rows;
                  }

            internal void ClickedOn(string partKey, bool control = false)                // a left click, or a ctrl+click that adds to the selection
                  {
                  if (rig == null)
                        return;

                  // Noted even for a click on empty space, before the null check.
                  NoteClicked(partKey);

                  if (partKey == null)
                        {
                        if (HasModel)
                              ChooseNothing();                                        // clear our choice too, so a following ctrl+click starts a fresh selection

                        return;
                        }

                  var part = Parts.FirstOrDefault(p => p.Key == partKey);

                  if (part == null)
                        return;

                  if (control)
                        {
                        // Ctrl only toggles parts that can be moved; for any other part it does
                        // nothing.
                        if (CanMovePart(part.Key))
                              part.IsSelected = !part.IsSelected;
                        return;
                        }

                  var owner = ClickedRow(part.Key, out var nothing);                  // the attachment or drive the part belongs to — or the thing it stands on

                  if (nothing)
                        return;                                                        // a drive that moves nothing lets its parts go

                  if (owner == null)
                        {
                        part.IsSelected = !part.IsSelected;                           // up in the air, or part of no body — just a part tick
                        return;
                        }

                  // Choosing the same owner again releases it.
                  if (selectedNode != null && selectedNode.Identity == owner)
                        ChooseNothing();                                              // picked again to let go of it
                  else
                        Choose(owner);
                  }

            // The row a plain click on part should choose — the attachment or drive it belongs to, or
            // nothing at all when its drive moves nothing (a "not recognized" drive). A body's part
            // keeps its body; a driven part has no attachment of its own, so it borrows its drive's row.

            string ClickedRow(string partKey, out bool nothing)
                  {
                  // A body wins over a drive for a part that has both.
                  nothing = false;

                  var owner = rig.BodyOf(partKey);

                  if (owner != null)
                        return "body:" + owner.Id;

                  if (!movedBy.TryGetValue(partKey, out var drive))
                        return null;

                  var row = RowOf(drive);                                             // the drive's own row

                  nothing = row == null;                                              // matching nothing is how a drive says it has nothing to move
                  return row;
                  }

            // The parts a click on partKey would select: the whole model while it is being moved, the
            // parts the clicked row lights up, or just that part for ctrl, an axis pick or a part of no body.

            internal IList<string> ClickTargets(string partKey, bool control)
                  {
                  var keys = new List<string>();

                  // An empty list means there is nothing to highlight.
                  if (rig == null || partKey == null || !InWindow || Parts.All(p => p.Key != partKey))
                        return keys;                                                   // the model is not on show, only parts are answered for

                  // An axis pick is checked before a model move, and a model move before ctrl.
                  if (pickingAxisFor != null)
                        return new List<string> { partKey };                           // only the one part can carry an axis point

                  if (movingModel > 0 && RigModel.NumberOf(partKey) == movingModel)
                        return Parts.Where(p => RigModel.NumberOf(p.Key) == movingModel).Select(p => p.Key).ToList();
                                                                                       // the model being moved is all it is

                  if (control)
                        return CanMovePart(partKey) ? new List<string> { partKey } : keys;

                  // Ctrl was answered above, so only a plain click reaches the owner lookup.
                  var owner = ClickedRow(partKey, out var nothing);
                  if (nothing)
                        return keys;

                  if (owner == null || !nodes.TryGetValue(owner, out var node))
                        return new List<string> { partKey };                            // up in the air, or part of no body: just that part

                  return HighlightKeys(node, out var _).ToList();
                  }

            // What the hover on partKey offers: the keys a click would take, or — while some parts are
            // ticked — the parts of its body that are not ticked yet.

            internal HoverChoice HoverChoiceAt(string partKey, bool control)
                  {
                  // rig is non-null past this point, because a non-empty result needs a rig.
                  var keys = ClickTargets(partKey, control);
                  if (keys.Count == 0)
                        return null;

                  var movingIt = movingModel > 0 && RigModel.NumberOf(partKey) == movingModel;
                  var ticked = new HashSet<string>(Parts.Where(p => p.IsSelected).Select(p => p.Key));
                  // The body is offered only on a plain hover with some parts ticked, with no axis
                  // pick and no move of this model under way.
                  var body = !control && pickingAxisFor == null && !movingIt && ticked.Count > 0
                        ? rig.BodyOf(partKey) : null;

                  if (body != null)
                      {
                      var theRest = body.Parts.Where(k => !ticked.Contains(k)).ToList();
                      // If every part of the body is already ticked, the hover falls back to the
                      // click targets.
                      if (theRest.Count > 0)
                            return new HoverChoice(theRest, true);                    // the body's parts not ticked yet
                      }

                  return new HoverChoice(keys, false);
                  }

            // Choose

            public bool Choose(string identity)                                      // puts the right part of the window on show
                  {
                  // A null identity chooses nothing and returns false.
                  if (identity == null)
                        return false;

                  // While parts are shown, a "model:" identity goes to its choosable group row
                  // before the tree nodes are tried.
                  if (showsParts && identity.StartsWith("model:", StringComparison.Ordinal))
                      {
                      var group = groupNodes.FirstOrDefault(g => g.IsChoosable && g.Identity == identity);

                      if (group != null)
                          {
                          group.IsSelected = true;
                          Choose(group);
                          return true;
                          }
                      }

                  if (!nodes.TryGetValue(identity, out var node))
                      {
                      RigTreeNode target = groupNodes.FirstOrDefault(g => g.IsChoosable && g.Identity == identity);

                      // The "mate:" prefix is stripped because mateNodes is keyed without it.
                      if (target == null && identity.StartsWith("mate:", StringComparison.Ordinal) &&
                          mateNodes.TryGetValue(identity.Substring("mate:".Length), out var mate))
                            target = mate;

                      if (target == null)
                            return false;

                      target.IsSelected = true;
                      Choose(target);
                      return true;
                      }

                  while (parents.TryGetValue(node, out var parent) && parent != null)
                        {
                        parent.IsExpanded = true;                                     // so the chosen row is on screen, not hidden inside a closed folder
                        node = parent;
                        }

                  // Choose(node) runs only when the node is not already selected.
                  nodes[identity].IsSelected = true;
                  if (!ReferenceEquals(selectedNode, nodes[identity]))
                        Choose(nodes[identity]);

                  return true;
                  }

            /// <summary>
            /// expanded and collapsed are kept disjoint. Both are needed because some rows are open
            /// by default.
            /// </summary>
            internal void NoteExpanded(RigTreeNode node, bool isExpanded)
                  {
                  if (isExpanded)
                      {
                      expanded.Add(node.Identity);
                      collapsed.Remove(node.Identity);
                      }
                  else
                      {
                      expanded.Remove(node.Identity);
                      collapsed.Add(node.Identity);
                      }

                  if (node is PartGroupNode)
                        RebuildPartList();                                            // a group's parts show or hide with it
            }

            /// <summary>
            /// Null for any row that is not a joint.
            /// </summary>
            static RigJoint JointOf(RigTreeNode node)
                  {
                  return (node as JointNode)?.Joint.Joint;
                  }

            static string DriveKeyOf(RigTreeNode node)
                  {
                  if (node is JointNode joint)
                        return joint.Drive?.Key;
                  return (node as DriveNode)?.Drive.Key;
                  }

            /// <summary>
            /// When a joint has a drive, that drive wins over a drive row.
            /// </summary>
            public DriveSetupViewModel ChosenDrive { get { return ((selectedNode as JointNode)?.Drive) ?? ((selectedNode as DriveNode)?.Drive); } }

            public bool HasChosenDrive { get { return ChosenDrive != null; } }

            // The dot the chosen joint or drive is set off with in the tree.

            public Brush ChosenDot
                  {
                  get
                        {
                        // Gives a new brush on every read.
                        if (selectedNode is JointNode joint)
                              return new SolidColorBrush(joint.Colour);
                        if (selectedNode is DriveNode drive)
                              return drive.Dot;
                        return null;
                        }
                  }

            public string PartsSearch
                  {
                  get { return partsSearch; }
                  set
                        {
                        // Null is stored as empty, so the Trim calls elsewhere always have a
                        // string.
                        value = value ?? string.Empty;
                        if (partsSearch == value)
                              return;

                        partsSearch = value;
                        RaisePropertyChanged(nameof(PartsSearch));
                        RebuildPartList();
                        }
                  }

            public bool PartsByFile
                {
                get { return partsOrder == PartsOrder.File; }
                // A false write is ignored, so only the order being turned on changes anything.
                set { if (value) SetPartsOrder(PartsOrder.File); }
                }

            public bool PartsByName
                {
                get { return partsOrder == PartsOrder.Name; }
                set { if (value) SetPartsOrder(PartsOrder.Name); }
                }

            public bool PartsByBody
                {
                get { return partsOrder == PartsOrder.Body; }
                set { if (value) SetPartsOrder(PartsOrder.Body); }
                }

            /// <summary>
            /// Raises all three flags, because turning one on turns the other two off.
            /// </summary>
            void SetPartsOrder(PartsOrder order)
                  {
                  if (partsOrder == order)
                        return;

                  partsOrder = order;

                  foreach (var flag in new[] { nameof(PartsByFile), nameof(PartsByName), nameof(PartsByBody) })
                        RaisePropertyChanged(flag);

                  RebuildPartList();
                  }

            /// <summary>
            /// The list is grouped only in file order with no search. Any other order, or any
            /// search, makes it flat.
            /// </summary>
            bool PartsFlat { get { return partsOrder != PartsOrder.File || partsSearch.Trim().Length > 0; } }

            public bool HasPartsFoundText { get { return PartsFoundText.Length > 0; } }

            public string PartsFoundText
                  {
                  get
                        {
                        if (partsSearch.Trim().Length == 0)                           // only a search turns the ruler off, so only it explains the count
                              return string.Empty;

                        // The total counts every part node; PartList.Count counts the ones that
                        // passed the search.
                        var total = nodes.Values.OfType<PartNode>().Count();

                        return PartList.Count + " of " + total + " parts";
                        }
                  }

            List<RigTreeNode> FlatParts()
                  {
                  var search = partsSearch.Trim();
                  var seen = new HashSet<string>();
                  var rows = new List<PartNode>();
                  foreach (var entry in partEntries)
                        {
                        // seen skips a part listed under more than one entry, so it shows once.
                        if (entry.IsGroup || !seen.Add(entry.Part.Key) || !nodes.TryGetValue("part:" + entry.Part.Key, out var node))
                              continue;

                        var part = (PartNode)node;

                        // The search word against the title, the name and the body, case aside.

                        if (search.Length > 0 && !Has(part.Title, search) && !Has(part.Row.Name, search) && !Has(part.BodyText, search))
                              continue;

                        rows.Add(part);
                        }

                  IEnumerable<PartNode> ordered = rows;
                  // In body order, parts with no body root sort last because they take
                  // int.MaxValue.
                  if (partsOrder == PartsOrder.Name)
                        ordered = ordered.OrderBy(p => p.Caption, NaturalOrder.Instance);
                  else if (partsOrder == PartsOrder.Body)
                        ordered = ordered.OrderBy(p => p.BodyRoot?.Depth ?? int.MaxValue)
                                         .ThenBy(p => p.BodyText, NaturalOrder.Instance)
                                         .ThenBy(p => p.Caption, NaturalOrder.Instance);

                  return ordered.Cast<RigTreeNode>().ToList();
                  }

            static bool Has(string text, string find)
                  {
                  // A null text never matches. Case is ignored under the current culture.
                  return text != null && text.IndexOf(find, StringComparison.CurrentCultureIgnoreCase) >= 0;
                  }

            // Reads

            public string PartName(string key)
                  {
                  // The rig's name comes first, then the part's own name, then the bare key.
                  var named = rig != null ? rig.PartNameOf(key) : null;
                  if (!string.IsNullOrEmpty(named))
                        return named;

                  var part = Parts.FirstOrDefault(p => p.Key == key);
                  return part != null ? part.Name : key;
                  }

            string PlaceText(string key)
                  {
                  var owner = rig != null ? rig.BodyOf(key) : null;
                  if (owner != null)
                        return "in " + owner.Name;

                  if (!movedBy.TryGetValue(key, out var drive))
                        return "on the ground";

                  return "moved by " + DriveName(drive.Key);
                  }

            // The floating tip beside a part under the cursor: its name, then where it is — the body it is in,
            // the drive that moves it, or the ground. Nothing at all when the cursor is not on a part.

            string HoverText(string key)
                  {
                  if (!InWindow || key == null || Parts.All(p => p.Key != key))
                        return null;

                  return PartName(key) + " · " + PlaceText(key);
                  }

            public bool TreeNarrow { get { return treeWidth < 280d; } }

            public bool PartsNarrow { get { return treeWidth < 260d; } }

            // A side's edge, dragged by change: below its fold line the side folds away, keeping the
            // width the drag began at; otherwise it takes the new width.

            internal void TreeEdgeDragged(double change)
                  {
                  // change is added to the width as it is now. Below 100 the side folds instead of
                  // shrinking.
                  if (treeWidth + change < 100d)
                      {
                      // A treeDragStart of 0 means no drag began, and the width is left as it was.
                      if (treeDragStart > 0)
                            TreeWidth = treeDragStart;                            // a fold keeps the width the drag began at
                      TreeFolded = true;
                      }
                  else
                      TreeWidth = treeWidth + change;
                  }

            internal void CardEdgeDragged(double change)
                  {
                  // The card folds below 180, in the same way as the tree edge.
                  if (cardWidth + change < 180d)
                      {
                      if (cardDragStart > 0)
                            CardWidth = cardDragStart;
                      CardFolded = true;
                      }
                  else
                      CardWidth = cardWidth + change;
                  }

            internal void EdgeDragStarted(bool tree)
                  {
                  if (tree)
                        treeDragStart = treeWidth;
                  else
                        cardDragStart = cardWidth;
                  }

            // A closed side dragged back out from its rail by at least RailOpenDrag opens at its least
            // width, wide enough to drag further. A lesser drag does nothing.

            internal void RailDragged(bool tree, double change)
                  {
                  // A smaller drag leaves the side closed and unchanged.
                  if (change < RailOpenDrag)
                        return;

                  if (tree)
                      {
                      TreeWidth = TreeWidthMin;
                      TreeFolded = false;
                      }
                  else
                      {
                      CardWidth = CardWidthMin;
                      CardFolded = false;
                      }
                  }

            /// <summary>
            /// NaN or a width of zero or less gives the fallback; any other width is kept within
            /// min and max. With min 200 and max 600: 800 gives 600, 150 gives 200, 0 gives the
            /// fallback.
            /// </summary>
            static double ClampWidth(double w, double min, double max, double fallback)
                  {
                  if (double.IsNaN(w) || w <= 0)
                        return fallback;
                  return Math.Max(min, Math.Min(max, w));
                  }

            public double TreeWidth
                  {
                  get { return treeWidth; }
                  set
                        {
                        value = ClampWidth(value, TreeWidthMin, TreeWidthMax, TreeWidthDefault);                 // clamped in one place, so a binding or a restore can't stretch the strip
                        // A change of less than half a unit is dropped, and no notices are raised.
                        if (Math.Abs(treeWidth - value) < 0.5)
                              return;

                        treeWidth = value;
                        RaisePropertyChanged(nameof(TreeWidth));
                        RaisePropertyChanged(nameof(PanelsWidth));
                        RaisePropertyChanged(nameof(TreeNarrow));
                        RaisePropertyChanged(nameof(PartsNarrow));
                        }
                  }

            public double CardWidth
                  {
                  get { return cardWidth; }
                  set
                        {
                        value = ClampWidth(value, CardWidthMin, CardWidthMax, CardWidthDefault);
                        if (Math.Abs(cardWidth - value) < 0.5)
                              return;

                        cardWidth = value;
                        RaisePropertyChanged(nameof(CardWidth));
                        RaisePropertyChanged(nameof(PanelsWidth));
                        }
                  }

            // Tree and card are window columns now; where the viewport starts is the two of them
            // together, which the splitter's position in the window has to follow.

            public double PanelsWidth { get { return treeWidth + cardWidth; } }

            // Tree and card widths live in the program settings rather than on a project: they are
            // about the window, not about any one rig.

            internal void SaveColumnWidths()
                  {
                  var settings = Settings.Default;
                  settings.ModelTreeWidth = treeWidth;
                  settings.ModelCardWidth = cardWidth;
                  settings.Save();
            }

            public string WindowTitle { get { return project != null && !string.IsNullOrEmpty(project.Name) ? "Model · " + project.Name : "Model"; } }

            public RelayCommand ShowAllCommand                                        // restores every part the window set aside
                  { get; private set; }

            public RelayCommand ExpandAllCommand { get; private set; }

            public RelayCommand CollapseAllCommand { get; private set; }

            // Escape ends a model move or an axis pick first, and otherwise lets go of the choice.

            internal void Escape()
                  {
                  // A model move ends first, then an axis pick; only with neither under way is the
                  // choice let go.
                  if (movingModel != 0)
                        EndMoving();
                  else if (pickingAxisFor != null)
                        EndPicking();
                  else
                        {
                        NoteClicked(null);
                        if (selectedNode != null)
                              ChooseNothing();
                        }
                  }

            // Delete takes away the chosen body, joint, user group or model. The rest -- a cable,
            // a part, the ground -- has nothing to take away.

            internal bool DeleteChosen()                                             // true when something real was taken
                  {
                  if (selectedNode is BodyNode chosenBody)
                        {
                        DeleteBody(chosenBody.Body);
                        return true;
                        }

                  // An own joint is not deleted. It falls through to ModelOfRow, gets 0 there, and
                  // the result is false.
                  if (selectedNode is JointNode chosenJoint && !chosenJoint.IsOwn)
                        {
                        DeleteJoint(chosenJoint.Joint.Joint);
                        return true;
                        }

                  if (selectedNode is PartGroupNode chosenGroup && chosenGroup.IsUserGroup)
                        {
                        Ungroup(chosenGroup.UserGroup);
                        return true;
                        }

                  var model = ModelOfRow(selectedNode);
                  if (model > 0)
                        {
                        RemoveModel(model);
                        return true;
                        }

                  return false;
                  }

            /// <summary>
            /// 0 means the row names no model; model numbers start at 1.
            /// </summary>
            static int ModelOfRow(RigTreeNode node)
                  {
                  if (node is ModelRowNode row)
                        return row.Number;

                  // A model's own group row, the other place a model is named in the tree.

                  if (node is PartGroupNode group && group.IsModel && group.Card != null)
                        return group.Card.Number;

                  return 0;
                  }

            internal void ShowModelOf(string partKey)                                 // from the Parts tab: brings a model up with that part in it
                  {
                  var number = RigModel.NumberOf(partKey);
                  ShowsRig = true;
                  // A part of no model (number 0) brings up model 1.
                  Choose("model:" + (number == 0 ? 1 : number));
                  }

            // Shows nothing but the named set, a ctrl-selection usually, under the given name or a
            // count of its parts.

            internal void ShowOnly(IEnumerable<string> keys, string name = null)
                  {
                  // A null list counts as empty, and duplicates fold together.
                  var chosen = new HashSet<string>(keys ?? Enumerable.Empty<string>());
                  // An empty set or no rig leaves any earlier show-only set in place.
                  if (chosen.Count == 0 || rig == null)
                        return;                                                        // nothing named, nothing to cut it down to

                  showingOnly = chosen;
                  // Without a name: "1 part" for one key, or "3 parts" for three.
                  showingOnlyName = string.IsNullOrEmpty(name) ? chosen.Count == 1 ? "1 part" : chosen.Count + " parts" : name;
                  RefreshShown();
                  }

            internal void ShowTheRest()
                  {
                  if (showingOnly == null)
                        return;

                  DropShowingOnly();
                  RefreshShown();
                  }

            // Lets go of the set without refreshing what is shown; a caller that refreshes on its
            // own uses this.

            void DropShowingOnly()
                  {
                  showingOnly = null;
                  showingOnlyName = null;
                  hiddenSet = null;                                                   // and the hidden keys that went with it
                  }

            internal bool IsShowingOnly(IEnumerable<string> keys)
                  {
                  // Order and duplicates do not matter in the comparison.
                  return showingOnly != null && keys != null && showingOnly.SetEquals(keys);
                  }

            public bool ShowsOnlySome
                  {
                  get { return showingOnly != null; }
                  }

            public string ShowingOnlyText
                  {
                  get
                        {
                        if (showingOnly == null)
                              return string.Empty;

                        // Only keys that are still parts are counted. Three keys with one gone
                        // read "Showing only 3 parts · 2 of 10 parts".
                        var shown = Parts.Count(p => showingOnly.Contains(p.Key));

                        return "Showing only " + showingOnlyName + " · " + shown + " of " + Parts.Count + (Parts.Count == 1 ? " part" : " parts");
                        }
                  }

            public RelayCommand ShowTheRestCommand                                    // lets go of a show-only set
                  { get; private set; }

            void ExpandAll()
                  {
                  // Only rows with children are touched.
                  foreach (var node in nodes.Values.Where(n => n.Children.Count > 0))
                        node.IsExpanded = true;
                  }

            void CollapseAll()
                  {
                  foreach (var node in nodes.Values.Where(n => n.Children.Count > 0))
                        node.IsExpanded = false;
                  }

            public event EventHandler<ModelMenuEventArgs> MenuRequested;

            public event EventHandler RenameRequested;

            void Chart_RightClicked(object sender, ModelPickEventArgs e)
                  {
                  if (!InWindow || rig == null)
                        return;

                  // Read once into a local, so the handler cannot be dropped between the null
                  // check and the call.
                  var requested = MenuRequested;

                  if (requested == null)
                        return;

                  if (e.PartKey != null)
                        NoteClicked(e.PartKey);                                        // a right click on a part picks its thing, as a plain one does

                  // A click on a part gets the part's menu; a click anywhere else gets the view
                  // menu.
                  requested(this, new ModelMenuEventArgs(e.PartKey != null ? PartMenu(e.PartKey, true) : ViewMenu()));
                  }

            // The same view controls as the rail above, for the menus a right click on the picture
            // opens — so everyday things are reachable without leaving the model for its menu bar.

            internal IList<ModelMenuItem> ViewMenu()
                  {
                  return new List<ModelMenuItem>
                      {
            new ModelMenuItem("Fit", "FitToScreenOutline", Fit),
            new ModelMenuItem("Show all parts", "EyeOutline", ShowAll) { IsEnabled = CanShowAll }
                      };
                  }
            }
      }
