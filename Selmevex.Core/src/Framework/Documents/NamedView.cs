/*
 * Holds one saved CAD view: camera settings, a show list of entity fingerprints, per-occurrence
 * placements, color overrides, flashing entries, clipping planes, annotations and view queries.
 * ReadXml and WriteXml move that state to and from a recipe. ReadXml gates each section on the
 * script version and on the "v" attribute of the Name element, and only moves forward, so the
 * element order WriteXml produces must match the order ReadXml walks. The static
 * AddVisibleEntities path rebuilds the show list from a visibility function. DeepCopyView and
 * TransformWithRespectToOwnerOccurrence produce copies, the latter re-keyed under another owner
 * occurrence. Most mutators bump UpdateCount, and show-list mutators also bump
 * VisibilityUpdateCount, so callers can tell that the view changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    ///<summary>
    /// Document NamedView.
    ///</summary>
    [Serializable]
    public partial class NamedView : CadDocEntity, INamedView
    {
        /// <summary>
        /// Filled from the SelBBox attribute in ReadXml and written back by WriteXml with six
        /// passed to ToString; DeepCopyView assigns this same value to the copy.
        /// </summary>
        public Selmevex.Core.Framework.Utility.Math.BBox CapturedSelectionBoundingBox { get; set; } = new Selmevex.Core.Framework.Utility.Math.BBox();

        /// <summary>
        /// Builds an empty view for CreateViewFromXml. The null name, WireFrameAndShaded and action
        /// id -1 are initial values that ReadXml overwrites from the recipe's Name text, RenderMode
        /// attribute and CreatingActionIds attribute.
        /// </summary>
        private NamedView(ICadDocument ownerCadDoc,ICadDagComponent ownerComponent) : this(null, RenderMode.WireFrameAndShaded, -1, ownerCadDoc,ownerComponent)
        {
        }

        /// <summary>
        /// Gives the view a freshly generated ViewId. DeepCopyView instead calls the next
        /// constructor with the source's ViewId, so that copy compares equal to its source.
        /// </summary>
        public NamedView(string name, RenderMode renderMode, int creatingActionId,ICadDocument ownerCadDoc,ICadDagComponent ownerComponent) : this(ViewId.CreateNewId(), name, renderMode, creatingActionId, ownerCadDoc,ownerComponent)
        {
        }

        /// <summary>
        /// Assigns the backing fields directly rather than through the properties, so a newly
        /// constructed view starts with UpdateCount at zero and no observers are notified.
        /// </summary>
        public NamedView(ViewId viewId,string name, RenderMode renderMode, int creatingActionId,ICadDocument ownerCadDoc,ICadDagComponent ownerComponent): base(ownerCadDoc,name,true)
        {
            OwnerComponent = ownerComponent;
            this.viewId = viewId;
            this.renderMode = renderMode;
            actionId = creatingActionId;
        }

        /// <summary>
        /// Falls back to Name while no published name is set, and assigning null restores that
        /// fallback. WriteXml writes the PublishedName attribute only for an explicit value, so the
        /// fallback survives a save and reload.
        /// </summary>
        public string PublishedName
        {
            get { return publishedName ?? Name; }
            set
            {
                publishedName = value;
                UpdateCount++;
            }
        }
        /// <summary>
        /// Equals and GetHashCode are based on viewId. After this call the view no longer equals
        /// copies made earlier, and its hash code changes, so a view used as a key in a hash-based
        /// collection has to be removed before calling this.
        /// </summary>
        public void GenerateNewId()
        {
            viewId = ViewId.CreateNewId();
            UpdateCount++;

        }

        /// <summary>
        /// Yields the show-list fingerprints followed by the placement fingerprints; a fingerprint
        /// present in both collections is yielded twice.
        /// </summary>
        public IEnumerable<ICoreFingerprint> AllEntities
        {
            get { return entitiesToShow.Keys.Concat(placement.Keys); }
        }
        public ICoreFingerprint PromotedFromFingerprint { get; private set; }
        /// <summary>
        /// Checks the show list, then the placements, against the product and reports each
        /// fingerprint that no longer resolves as a Review problem. Only when isUpdateRecipe is
        /// true are those fingerprints also removed. Without a root assembly nothing is checked.
        /// outputArgs is passed by ref, but the helpers add problems to the same object rather than
        /// replacing it.
        /// </summary>
        public void Refresh(ICadProduct product, ICommandArgs args, ref ICommandOutputArgs outputArgs, bool isUpdateRecipe)
        {
            if (product.RootAssembly == null) { return; }
            RefreshHiddenEntities(product, args, ref outputArgs, isUpdateRecipe);
            RefreshPlacedOccurrences(product, args, ref outputArgs, isUpdateRecipe);
        }
        private void RefreshHiddenEntities(IHideableEntityProvider product, ICommandArgs args, ref ICommandOutputArgs outArgs, bool isUpdateRecipe)
        {
            {
                // Dead fingerprints are gathered first and removed afterwards. EntitiesToShow
                // enumerates the dictionary's keys, and removing an entry during that enumeration
                // would throw InvalidOperationException.
                List<ICoreFingerprint> deadEntityFingerprints = new List<ICoreFingerprint>();
                BuildDeadOccurrenceAndProblemList(product, deadEntityFingerprints, outArgs, args, EntitiesToShow, "Lost a visibility state");
                if (isUpdateRecipe && deadEntityFingerprints.Count > 0)
                {
                    foreach (ICoreFingerprint dfp in deadEntityFingerprints)
                    {
                        RemoveEntityToShow(dfp);
                    }
                }
            }
        }

        /// <summary>
        /// A fingerprint counts as dead when the product cannot resolve it to a hideable entity.
        /// GDT occurrence fingerprints whose GDT is an SDK annotation are exempt: they are never
        /// reported or removed, even when they do not resolve.
        /// </summary>
        private void BuildDeadOccurrenceAndProblemList(IHideableEntityProvider product, ICollection<ICoreFingerprint> deadEntityFingerprints, ICommandOutputArgs outArgs, ICommandArgs args, IEnumerable<ICoreFingerprint> fingerprints, string description)
        {
            foreach (ICoreFingerprint coreFingerprint in fingerprints)
            {
                if (!(coreFingerprint is GdtOccurrenceFingerprint gofp && gofp.GdtFingerprint.IsSdkAnnotation) && product.FindHideableEntityByFingerprint(coreFingerprint) == null)
                {
                    deadEntityFingerprints.Add(coreFingerprint);
                    FormatWarning(coreFingerprint, args, description, outArgs);
                }
            }
        }

        /// <summary>
        /// Builds the Review-class problem for one lost fingerprint. For example, description "Lost
        /// a placed occurrence", command "ViewCmd" and a view named "Front" give "Lost a placed
        /// occurrence in view 'Front'". Any other command name yields "animation frame" in place of
        /// "view".
        /// </summary>
        private void FormatWarning(ICoreFingerprint fp, ICommandArgs args, string description, ICommandOutputArgs outArgs)
        {
            string uiWhat = (args.CommandName == "ViewCmd") ? "view" : "animation frame";
            string problemText = string.Format(CultureInfo.InvariantCulture, "{0} in {1} '{2}'", description, uiWhat, Name);
            outArgs.AddProblem(new CommandArgumentProblems(args.ActionId, args.CommandName, fp.GetTargetName(), ECommandErrorClassification.Review, problemText));
        }


        private void RefreshPlacedOccurrences(IHideableEntityProvider product, ICommandArgs args, ref ICommandOutputArgs outArgs, bool isUpdateRecipe)
        {
            {
                List<ICoreFingerprint> deadEntityFingerprints = new List<ICoreFingerprint>();
                // Uses the same collect-then-remove pattern as the show list, here over the
                // placement keys. Each unresolved fingerprint loses its whole PlacementInfo entry.
                BuildDeadOccurrenceAndProblemList(product, deadEntityFingerprints, outArgs, args, placement.Keys, "Lost a placed occurrence");
                if (isUpdateRecipe && deadEntityFingerprints.Count > 0)
                {
                    foreach (ICoreFingerprint dfp in deadEntityFingerprints)
                    {
                        RemovePlacedOccurrenceAndCoordinateSystem(dfp);
                    }
                }
            }
        }
        public ViewId ViewId { get { return viewId; } }
        public bool IsDeleted
        {
            get { return isDeleted; }
            set
            {
                // Only a real change counts as an update and notifies the owner component's view
                // occurrences that show this view. The loop is skipped when OwnerComponent is null.
                if (isDeleted != value)
                {
                    UpdateCount++;
                    isDeleted = value;

                    if (OwnerComponent != null)
                    foreach (ICadComponentOccurrence occurrence in OwnerComponent.Occurrences)
                    {
                        foreach (ICadViewOccurrence node in occurrence.ViewNodes)
                        {
                            if (node.View == this)
                            {
                                node.NotifyObservers(null, Utility.CustomEventArgs.DocUpdateType.Recipe);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike IsDeleted, every assignment to this property (and to RenderMode below) bumps
        /// UpdateCount, even one that stores the current value.
        /// </summary>
        public bool IsDefault
        {
            get { return isDefault; }
            set
            {
                isDefault = value;
                UpdateCount++;

            }
        }
        public RenderMode RenderMode
        {
            get { return renderMode; }
            set
            {
                renderMode = value;
                UpdateCount++;
            }
        }

        /// <summary>
        /// Control the interpretation of this view's visibility states with respect to whether the in-scope
        /// component is in root mode and with respect to which ormap entities are identity mapped.  By default
        /// views are captured in root mode and respect ormaps.  Views can exist outside of root mode and acting as
        /// such ignore identity mappings.  In V2, a view was said to "hide" all entities not listed in its visibility
        /// states if it lacked attribute values (i.e. was not captured in root mode) and was said to "show"
        /// entities not listed in its visibility states if it was captured with root mode coloring.
        /// </summary>
        public bool IsLegacyHideView { get; set; }

        /// <summary>
        /// ClippingPlanes is a read-only wrapper over the live list. It blocks adding and removing,
        /// but the Plane3d objects are handed out as they are, and TransformView changes them in
        /// place.
        /// </summary>
        public int ClippingPlaneCount { get { return clippingPlanes.Count; } }
        public IEnumerable<Plane3d> ClippingPlanes { get { return clippingPlanes.AsReadOnly(); } }
        /// <summary>
        /// Stores the given Plane3d object itself, so later changes the caller makes to that object
        /// show up in this view. Each add bumps UpdateCount.
        /// </summary>
        public void AddClippingPlane(Plane3d plane)
        {
            clippingPlanes.Add(plane);
            UpdateCount++;
        }

        public void ClearClippingPlanes()
        {
            clippingPlanes.Clear();
            UpdateCount++;
        }

        /// <summary>
        /// Null means no box clipping; WriteXml then omits both the BoxClippingPlaneInfo element
        /// and the haveBoxInfo attribute. Unlike most setters, this one does not bump UpdateCount.
        /// </summary>
        public BoxClippingPlaneInfo ClippingPlaneInfo
        {
            get
            {
                return boxClippingPlaneInfo;
            }
            set
            {
                this.boxClippingPlaneInfo = value;
            }
        }

        /// <summary>
        /// Section caps are held in memory and carried across by DeepCopyView. WriteXml does not
        /// write them, and adding or clearing them does not bump UpdateCount.
        /// </summary>
        public IEnumerable<ICadSupplementalGeometry> SectionCapGeometry { get { return sectionCaps.AsReadOnly(); } }
        public void AddSectionCapGeometry(ICadSupplementalGeometry capGeometry)
        {
            sectionCaps.Add(capGeometry);
        }

        public void ClearSectionCapGeometry()
        {
            sectionCaps.Clear();
        }

        public int AnnotationCount { get { return annotations.Count; } }
        public IEnumerable<ICadAnnotation> Annotations { get { return annotations.Values; } }
        /// <summary>
        /// Annotations are keyed by their Id. A second annotation with an Id already present is
        /// reported on the console and dropped, keeping the first. UpdateCount is bumped before
        /// that check, so the rejected call still counts as a change.
        /// </summary>
        private void AddAnnotation(ICadAnnotation annotation)
        {
            UpdateCount++;
            if (annotations.ContainsKey(annotation.Id))
            {
                Console.Out.WriteLine("Annotation already exists");
                return;
            }
            annotations.Add(annotation.Id, annotation);
        }
        
        /// <summary>
        /// Creates the view with the private constructor and lets ReadXml populate it. The reader
        /// has to be positioned so that ReadToDescendant can reach this view's Name element.
        /// </summary>
        public static INamedView CreateViewFromXml(XmlReader reader, Version scriptVersion,ICadDocument ownerCadDoc, ICadDagComponent ownerComponent , IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            NamedView cadView = new NamedView(ownerCadDoc,ownerComponent);
            cadView.ReadXml(reader, scriptVersion, fingerprintCatalog, attributeIds);
            return cadView;
        }

        public override EntityType TypeOfEntity => EntityType.View;
        /// <summary>
        /// The view's fingerprint combines its Name with the owner component's fingerprint, so it
        /// requires a non-null OwnerComponent.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return new ViewFingerprint(Name, OwnerComponent.Fingerprint);
        }

        public override void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // These converters are passed only to ReadLegacyAnnotations, which parses font and
            // color text in version-0 content.
            TypeConverter colorConverter = TypeDescriptor.GetConverter(typeof(System.Drawing.Color));
            TypeConverter fontConverter = TypeDescriptor.GetConverter(typeof(System.Drawing.Font));
            // Most scalar settings are stored as attributes on the Name element, so every
            // GetAttribute call below has to run while the reader is still on that element. The
            // later ReadElementContentAsString reads the element's text as the view name and moves
            // past it.
            reader.ReadToDescendant("Name");
            // Version history
            //   Initial - Unversioned - Version 0
            //   Version 1 - Replaced xml legacy annotation content with TextNote version.
            //   Version 2 - Replaced xml content with EntitiesToShow.
            //   Version 3 - Added queries.
            string nameVersionStr = reader.GetAttribute("v");
            // A missing v attribute means version 0, and WriteXml writes 3. A value below 1
            // triggers the legacy annotation reader. Values of 2 and up read the VO show list
            // instead of HiddenOccurrences, and values of 3 and up also read Queries.
            int nameVersion = (nameVersionStr != null) ? Int32.Parse(nameVersionStr, CultureInfo.InvariantCulture) : 0;
            string isNewAttribute = reader.GetAttribute("isNew");
            if (isNewAttribute != null)
            {
                IsNew = Boolean.Parse(isNewAttribute);
            }
            // A recipe without an Id still loads: the view gets a fresh ViewId. For scripts newer
            // than 3.1.0.4541, a console warning is printed as well.
            string viewIdAttribute = reader.GetAttribute("Id");
            if (viewIdAttribute != null)
            {
                viewId = new ViewId(viewIdAttribute);
            }
            else
            {
                viewId = ViewId.CreateNewId();
                if (scriptVersion > new Version("3.1.0.4541"))
                {
                    // Previous to this version the Id was missing from scripts.  It is required for all versions beyond this.
                    Console.Out.WriteLine("Warning:  recipe is missing the view id.");
                }
            }
            string entityIdAttribute = reader.GetAttribute("EntityId");
            int entityId;
            // The stored entity id is applied through ChangeId only when the view belongs to a
            // document; without one, the attribute is ignored. WriteXml likewise writes EntityId
            // only when OwnerCadDoc is set.
            if (OwnerCadDoc != null)
            {
                if (entityIdAttribute != null)
                {
                    entityId = Int32.Parse(entityIdAttribute, CultureInfo.InvariantCulture);
                    ChangeId(entityId);
                }
                else
                {
                    Console.Out.WriteLine("Warning:  a view is missing the entity id. This may cause an ID conflict with another entity.");
                }
            }
            string isShowModeAttributeString = reader.GetAttribute("IsShowMode");
            // When the IsShowMode attribute is absent, scripts from 4.5.52 on default to show mode
            // and older ones to hide mode. Scripts strictly between 3.2.0.5232 and 4.5.52 also log
            // a warning. WriteXml does not write this attribute, so views it saves rely on the
            // script-version default. Example: a 4.0 script without the attribute yields false,
            // which sets IsLegacyHideView at the end of this method.
            bool isShowMode = scriptVersion >= new Version(4, 5, 52);
            if (isShowModeAttributeString != null)
            {
                isShowMode = Boolean.Parse(isShowModeAttributeString);
            }
            else if (scriptVersion > new Version("3.2.0.5232") && scriptVersion < new Version(4, 5, 52))
            {
                // Previous to this version the IsShowMode attribute was missing from scripts.  It is required for all versions beyond this.
                Console.Out.WriteLine("Warning:  recipe is missing the IsShowMode attribute.");
            }
            string actionIdAttributeString = reader.GetAttribute("CreatingActionIds");
            if (actionIdAttributeString != null)
            {
                // Only the first id in the comma-separated list is kept; ParseActionIdsText below
                // does the parsing.
                ParseActionIdsText(actionIdAttributeString);
            }
            else if (scriptVersion > new Version("3.2.0.5232"))
            {
                // Previous to this version the Id was missing from scripts.  It is required for all versions beyond this.
                Console.Out.WriteLine("Warning:  recipe is missing the view action ids.");
            }
            string isDeletedString = reader.GetAttribute("IsDeleted");
            if(isDeletedString != null)
            {
                // Goes through the IsDeleted property, so a true value bumps UpdateCount and
                // notifies those of the owner component's view occurrences that show this view.
                IsDeleted = Boolean.Parse(isDeletedString);
            }
            else if (scriptVersion > new Version("4.1.0.9999"))
            {
                Console.Out.WriteLine("Warning:  recipe is missing the view isDeleted attribute.");
            }

            string isDefaultAttributeString = reader.GetAttribute("IsDefault");
            // When IsDefault is present as an attribute, the Name element uses the compact layout
            // that WriteXml produces. This flag later decides whether IsDefault is read from a
            // separate child element, whether hidden entries are named O or HiddenOccurrence, and
            // whether placements use the Placement/P layout or ReadLegacyPlacementInfo.
            bool readNameFromAttribute = isDefaultAttributeString != null;

            string partBodyCount = reader.GetAttribute("PartBodyCount");
            if (partBodyCount != null)
            {
                // The three visible-entity counts are restored as saved in the recipe; they are
                // not recomputed from the show list here.
                PartBodyCount = Int32.Parse(partBodyCount, CultureInfo.InvariantCulture);
            }
            string gdtCount = reader.GetAttribute("GdtCount");
            if (gdtCount != null)
            {
                GdtCount = Int32.Parse(gdtCount, CultureInfo.InvariantCulture);
            }
            string supCount = reader.GetAttribute("SupCount");
            if (supCount != null)
            {
                SupplementalGeometryCount = Int32.Parse(supCount, CultureInfo.InvariantCulture);
            }
            string clipX = reader.GetAttribute("ClipX");
            // Missing clip values become -1. CameraFitToBbox resizes ClipX and ClipY only when
            // ClipX is positive, so -1 leaves them untouched there.
            ClipX = (clipX != null) ? Single.Parse(clipX, CultureInfo.InvariantCulture) : -1;
            string clipY = reader.GetAttribute("ClipY");
            ClipY = (clipY != null) ? Single.Parse(clipY, CultureInfo.InvariantCulture) : -1;
            // coc and foc carry the counts WriteXml saw when saving. The ColorOverrides and
            // Flashing elements are always written, even when empty, but they are read only when
            // the matching count is positive; otherwise the later ReadToNextSibling calls step
            // over them.
            int colorOverrideCount = 0;
            string cocStr = reader.GetAttribute("coc");
            if (null != cocStr)
            {
                colorOverrideCount = Int32.Parse(cocStr, CultureInfo.InvariantCulture);
            }
            int flashedOccurrencesCount = 0;
            string focStr = reader.GetAttribute("foc");
            if (null != focStr)
            {
                flashedOccurrencesCount = Int32.Parse(focStr, CultureInfo.InvariantCulture);
            }


            //selection bbox
            string selBBoxString = reader.GetAttribute("SelBBox");
            if (selBBoxString != null)
            {
                CapturedSelectionBoundingBox.FromString(selBBoxString);
            }

            string renderModeString = reader.GetAttribute("RenderMode");
            // Enum.Parse matches the names that WriteXml writes with RenderMode.ToString(), and
            // the setter bumps UpdateCount. A missing attribute restores WireFrameAndShaded.
            RenderMode = (reader.GetAttribute("RenderMode") != null) ? (RenderMode)Enum.Parse(typeof(RenderMode), renderModeString) : RenderMode.WireFrameAndShaded;
            publishedName = reader.GetAttribute("PublishedName");

            nonUniqueName = reader.GetAttribute("NonUniqueName");

            // A missing flag attribute is read as the text "False". bool.Parse accepts the
            // True/False text that WriteXml produces.
            nameWasFixed = bool.Parse(reader.GetAttribute("NameWasFixed") ?? "False");

            // Reads the Name element's text as the view name and leaves the reader after its end
            // tag, so the Name attributes can no longer be reached from here on.
            Name = reader.ReadElementContentAsString();

            if (!readNameFromAttribute)
            {
                // Older layouts store IsDefault as a sibling element after Name rather than as an
                // attribute. Either way, the text is parsed with Boolean.Parse.
                reader.ReadToNextSibling("IsDefault");
                isDefaultAttributeString = reader.ReadElementContentAsString();
            }
            IsDefault = Boolean.Parse(isDefaultAttributeString);
            if (scriptVersion > new Version("3.1.0.4541"))
            {
                // Each camera value uses the same idiom. If the reader already sits on the wanted
                // element, which is usual after the previous ReadElementContentAsString, the
                // element is read directly; otherwise ReadToNextSibling moves forward to it.
                // Calling ReadToNextSibling unconditionally would skip the current element.
                // Scripts at or below 3.1.0.4541 have no Projection element and use orthographic
                // projection.
                if (!reader.IsStartElement("Projection")) reader.ReadToNextSibling("Projection");
                Projection = (EViewProjectionMode)Enum.Parse(typeof(EViewProjectionMode), reader.ReadElementContentAsString());
            }
            else
            {
                //previous versions didn't use perspective projection
                Projection = EViewProjectionMode.Orthographic;
            }
            if (!reader.IsStartElement("Position")) reader.ReadToNextSibling("Position");
            Position = new Selmevex.Core.Framework.Utility.Math.Vector3d(reader.ReadElementContentAsString());
            if (!reader.IsStartElement("UpVector")) reader.ReadToNextSibling("UpVector");
            UpVector = new Selmevex.Core.Framework.Utility.Math.Vector3d(reader.ReadElementContentAsString());
            if (!reader.IsStartElement("ViewDirection")) reader.ReadToNextSibling("ViewDirection");
            ViewDirection = new Selmevex.Core.Framework.Utility.Math.Vector3d(reader.ReadElementContentAsString());
            if (!reader.IsStartElement("TargetDistance")) reader.ReadToNextSibling("TargetDistance");
            // Floats are parsed with the invariant culture to match the invariant formatting in
            // WriteXml, so the decimal point is read the same way under any machine locale.
            TargetDistance = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
            if (scriptVersion > new Version("3.1.0.4541"))
            {
                if (!reader.IsStartElement("WindowSize")) reader.ReadToNextSibling("WindowSize");
                WindowSize = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
            }
            else
            {
                // Old scripts have no window size, and -1 is stored for it; no window size is
                // derived from other values here.
                WindowSize = -1;
            }
            if (scriptVersion > new Version("3.2.0.5232"))
            {
                if (!reader.IsStartElement("FieldOfView")) reader.ReadToNextSibling("FieldOfView");
                FieldOfView = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
            }
            else
            {
                FieldOfView = 0.83273715f;    // Default fov value
            }


            if (nameVersion < 1)
            {
                // Version-0 content carries full annotation elements. From version 1 on, this
                // method does not read annotations from the recipe at all, and WriteXml does not
                // write them.
                ReadLegacyAnnotations(reader, fingerprintCatalog, fontConverter, colorConverter);
            }
            if (nameVersion >= 2)
            {
                if (!reader.IsStartElement("VO")) reader.ReadToNextSibling("VO");
                if (!reader.IsEmptyElement)
                {
                    // The VO text holds the catalog references written back to back. Splitting on
                    // '#' leaves an empty first piece, and the '#' is put back before each lookup.
                    // For example, "#a#b" splits into "", "a" and "b", and "#a" and "#b" are
                    // looked up. A self-closing VO element means an empty show list.
                    string[] entitiesToHide = reader.ReadElementContentAsString().Split('#');
                    for(int i = 1; i < entitiesToHide.Length; i++) // skip empty first element
                    {
                        string fingerprintTextString = entitiesToHide[i];
                        ICoreFingerprint fp = fingerprintCatalog.GetFingerprint("#" + fingerprintTextString);
                        AddEntityToShow(fp);
                    }
                }
            }
            else
            {
                reader.ReadToNextSibling("HiddenOccurrences");
                // Despite the element names, each entry here is added to the show list, the same
                // collection that VO fills.
                string hiddenOccurrenceXmlElementName = readNameFromAttribute ? "O" : "HiddenOccurrence";
                if (reader.ReadToDescendant(hiddenOccurrenceXmlElementName))
                {
                    do
                    {
                        // ReadElementString with the expected name moves past the element, so the
                        // following ReadToNextSibling starts from the next node.
                        string fpText = reader.ReadElementString(hiddenOccurrenceXmlElementName);
                        ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fpText);
                        AddEntityToShow(fp);
                    } while (reader.ReadToNextSibling(hiddenOccurrenceXmlElementName));
                }
            }


            // Placement, color, flashing, clipping and query sections are read only for scripts
            // newer than 3.1.0.4541; for older scripts, reading stops after the show list.
            if (scriptVersion > new Version("3.1.0.4541"))
            {
                if (!readNameFromAttribute)
                {
                    ReadLegacyPlacementInfo(reader, fingerprintCatalog);
                }
                else
                {
                    if (!reader.IsStartElement("Placement")) reader.ReadToNextSibling("Placement");
                    if (reader.ReadToDescendant("P"))
                    {
                        do
                        {
                            // Each P element holds the placement, the coordinate system and their
                            // animation variants as matrix text attributes, with the fingerprint
                            // reference as the element text. ReadElementString comes after the
                            // attributes because it moves the reader past the element.
                            // placement.Add throws ArgumentException if a fingerprint repeats.
                            Matrix4x4 placementTransform = new Matrix4x4(reader.GetAttribute("T"));
                            Matrix4x4 csys = new Matrix4x4(reader.GetAttribute("C"));
                            Matrix4x4 animPlacement = new Matrix4x4(reader.GetAttribute("TA"));
                            Matrix4x4 animCsys = new Matrix4x4(reader.GetAttribute("CA"));
                            string fpText = reader.ReadElementString();
                            ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fpText);
                            placement.Add(fp, new Selmevex.Core.Framework.Documents.PlacementInfo(placementTransform, csys, animPlacement, animCsys));
                        } while (reader.ReadToNextSibling("P"));
                    }
                }

                if (colorOverrideCount > 0)
                {
                    ReadColorOverrides(reader, fingerprintCatalog);
                }
                if (flashedOccurrencesCount > 0)
                {
                    ReadFlashing(reader, fingerprintCatalog);
                }


                if (scriptVersion > new Version("3.2.0.5232"))
                {
                    reader.ReadToNextSibling("ClippingPlanes");
                    // Both flags are read from the ClippingPlanes attributes before
                    // ReadToDescendant moves into the children. WriteXml writes them as the exact
                    // lowercase text "true", which is what is compared here.
                    bool haveBoxInfo = (reader.GetAttribute("haveBoxInfo") == "true");
                    bool haveDisabledClippingOccurrenceIds = (reader.GetAttribute("haveDisabledClippingOccurrenceIds") == "true");
                    if (reader.ReadToDescendant("ClippingPlane"))
                    {
                        do
                        {
                            Plane3d clippingPlane = new Plane3d();
                            clippingPlane.FromString(reader.ReadElementString("ClippingPlane"));
                            AddClippingPlane(clippingPlane);
                        } while (reader.ReadToNextSibling("ClippingPlane"));
                    }
                    if (haveBoxInfo)
                    {
                        // BoxClippingPlaneInfo is the sibling after ClippingPlanes. PR has no
                        // fallback, so int.Parse throws when it is missing, while a missing M
                        // gives a margin of 0. BoxPlane elements fill the per-plane arrays by
                        // position starting at index 0; WriteXml emits six of them.
                        boxClippingPlaneInfo = new BoxClippingPlaneInfo();
                        reader.ReadToNextSibling("BoxClippingPlaneInfo");
                        boxClippingPlaneInfo.primaryClippingPlane = int.Parse(reader.GetAttribute("PR"));
                        string marginString = reader.GetAttribute("M");
                        boxClippingPlaneInfo.margin = (marginString == null) ? 0 : float.Parse(marginString, CultureInfo.InvariantCulture);
                        int index = 0;
                        if (reader.ReadToDescendant("BoxPlane"))
                        {
                            do
                            {
                                boxClippingPlaneInfo.enabled[index] = bool.Parse(reader.GetAttribute("E"));
                                boxClippingPlaneInfo.v0[index].FromString(reader.GetAttribute("V0"));
                                boxClippingPlaneInfo.v1[index].FromString(reader.GetAttribute("V1"));
                                boxClippingPlaneInfo.v2[index].FromString(reader.GetAttribute("V2"));
                                boxClippingPlaneInfo.v3[index].FromString(reader.GetAttribute("V3"));
                                boxClippingPlaneInfo.transform[index].FromString(reader.GetAttribute("T"));
                                boxClippingPlaneInfo.placement[index].FromString(reader.GetAttribute("P"));
                                boxClippingPlaneInfo.coordinateSystem[index].FromString(reader.GetAttribute("C"));
                                index++;
                            } while (reader.ReadToNextSibling("BoxPlane"));
                        }
                        // The Ids attribute is a comma-separated list; for example, "4,9" adds 4
                        // and 9. WriteXml writes this element and its flag only when the set is
                        // non-empty.
                        if (haveDisabledClippingOccurrenceIds)
                        {
                            reader.ReadToNextSibling("DisabledClippingOccurrenceIds");
                            string idsString = reader.GetAttribute("Ids");
                            string[] idsArray = idsString.Split(',');
                            foreach (string s in idsArray)
                            {
                                boxClippingPlaneInfo.disabledClippingOccurrenceIds.Add(int.Parse(s));
                            }
                        }
                    }
                }

                if (nameVersion >= 3)
                {
                    //queries are in version 3 and above
                    reader.ReadToNextSibling("Queries");
                    if (reader.ReadToDescendant("Query"))
                    {
                        do
                        {
                            // Each query keeps its action id and opacity percent, and both
                            // attributes are required. AddQuery bumps UpdateCount once per query.
                            int actionId = int.Parse(reader.GetAttribute("actionId"), CultureInfo.InvariantCulture);
                            int opacity = int.Parse(reader.GetAttribute("opacity"), CultureInfo.InvariantCulture);
                            AddQuery(new ViewQueryInfo(actionId, opacity));
                        } while (reader.ReadToNextSibling("Query"));
                    }
                }
            }

            // A show-mode view leaves IsLegacyHideView as it was; a hide-mode view sets it to
            // true.
            if (!isShowMode)
            {
                IsLegacyHideView = true;
            }
        }

        /// <summary>
        /// Reads version-0 annotation elements. Each child is located with ReadToNextSibling in a
        /// fixed order, so the children have to appear in exactly this sequence. The values build a
        /// TextNote, which is attached to a new CadAnnotation before AddAnnotation stores it under
        /// its Id.
        /// </summary>
        private void ReadLegacyAnnotations(XmlReader reader, IFingerprintCatalog fingerprintCatalog, TypeConverter fontConverter, TypeConverter colorConverter)
        {
            reader.ReadToNextSibling("Annotations");
            if (reader.ReadToDescendant("Annotation"))
            {
                do
                {
                    CadAnnotation annotation = new CadAnnotation(null);
                    reader.ReadToDescendant("TargetOccurrenceFingerprint");
                    string fingerprintText = reader.ReadElementString("TargetOccurrenceFingerprint");
                    annotation.TargetOccurrenceFingerprint = fingerprintCatalog.GetFingerprint(fingerprintText);
                    reader.ReadToNextSibling("TargetOccurrenceCentroid");
                    annotation.TargetOccurrenceCentroid = new Selmevex.Core.Framework.Utility.Math.Vector3d(reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("TargetFaceFingerprint");
                    string targetFaceFingerprintText = reader.ReadElementString("TargetFaceFingerprint");
                    // An empty or missing face fingerprint text leaves TargetFaceFingerprint null,
                    // and the catalog is not asked about it.
                    annotation.TargetFaceFingerprint = (!string.IsNullOrEmpty(targetFaceFingerprintText)) ? fingerprintCatalog.GetFingerprint(targetFaceFingerprintText) : null;
                    TextNote textNote = new TextNote();
                    reader.ReadToNextSibling("Font");
                    textNote.Font = (System.Drawing.Font)fontConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("TextLocation");
                    textNote.TextLocation = new Selmevex.Core.Framework.Utility.Math.Vector3d(reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("HorizontalAlignment");
                    textNote.HorizontalAlignment = (TextHorizontalAlignment)Enum.Parse(typeof(TextHorizontalAlignment), reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("VerticalAlignment");
                    textNote.VerticalAlignment = (TextVerticalAlignment)Enum.Parse(typeof(TextVerticalAlignment), reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("LeaderLineEndLocation");
                    textNote.LeaderLineEndLocation = new Selmevex.Core.Framework.Utility.Math.Vector3d(reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("LeaderLineColor");
                    textNote.LeaderLineColor = (System.Drawing.Color)colorConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("Text");
                    textNote.Text = reader.ReadElementContentAsString();
                    reader.ReadToNextSibling("TextColor");
                    textNote.TextColor = (System.Drawing.Color)colorConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());
                    reader.ReadToNextSibling("TextBoxWidth");
                    textNote.TextBoxWidth = reader.ReadElementContentAsInt();
                    textNote.Text = textNote.Text.Replace("\n", "\r\n"); // Xml library seems to remove all \r
                    annotation.TextNote = textNote;
                    AddAnnotation(annotation);
                    // Consumes the Annotation end tag so that the next ReadToNextSibling starts at
                    // the annotation level and can find the following Annotation.
                    reader.ReadEndElement();
                } while (reader.ReadToNextSibling("Annotation"));
            }
        }

        /// <summary>
        /// Reads one O element per override. ReadContentAs parses the optional color attribute as a
        /// whitespace-separated list of doubles. Three values build an RGB Color4f, four values
        /// build one with a fourth component, and any other count or a missing attribute stores
        /// null as the color.
        /// </summary>
        private void ReadColorOverrides(XmlReader reader, IFingerprintCatalog fingerprintCatalog)
        {
            reader.ReadToNextSibling("ColorOverrides");
            if (reader.ReadToDescendant("O"))
            {
                do
                {
                    Color4f color = null;
                    if (reader.MoveToAttribute("color"))
                    {
                        double[] colors = (double[])reader.ReadContentAs(typeof(double[]), null);
                        if (3 == colors.Length)
                        {
                            color = new Color4f(colors[0], colors[1], colors[2]);
                        }
                        else if (4 == colors.Length)
                        {
                            color = new Color4f(colors[0], colors[1], colors[2], colors[3]);
                        }
                    }
                    // MoveToAttribute left the reader on the attribute. ReadElementString returns
                    // to the owning element through MoveToContent and reads its text as the
                    // fingerprint reference. AddColorOverride throws on a repeated fingerprint.
                    string fingerprintText = reader.ReadElementString("O");
                    ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fingerprintText);
                    AddColorOverride(fp, color);
                } while (reader.ReadToNextSibling("O"));
            }
        }

        private void ReadFlashing(XmlReader reader, IFingerprintCatalog fingerprintCatalog)
        {
            reader.ReadToNextSibling("Flashing");
            if (reader.ReadToDescendant("O"))
            {
                do
                {
                    string fingerprintText = reader.ReadElementString("O");
                    ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fingerprintText);
                    // Flashing entries go into a HashSet, so a repeated fingerprint collapses to
                    // one entry.
                    SetFlashing(fp, true);
                } while (reader.ReadToNextSibling("O"));
            }
        }

        /// <summary>
        /// Older layouts keep placements, coordinate systems and their animation variants in four
        /// separate sections. LegacyPlacementInfo merges the entries for one fingerprint into a
        /// single PlacementInfo. FillInMissingInformation then runs over every placement after all
        /// four sections, which matters for a fingerprint that appears in only some of them.
        /// </summary>
        private void ReadLegacyPlacementInfo(XmlReader reader, IFingerprintCatalog fingerprintCatalog)
        {

            reader.ReadToNextSibling("PlacedOccurrences");
            if (reader.ReadToDescendant("PlacedOccurrence"))
            {
                do
                {
                    Matrix4x4 transform = new Matrix4x4();
                    // Each legacy section stores its matrix under its own attribute name: LT, CS,
                    // LTA and CSA.
                    transform.FromString(reader.GetAttribute("LT"));
                    string fingerprintText = reader.ReadElementString("PlacedOccurrence");
                    ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fingerprintText);
                    LegacyPlacementInfo(fp).Placement = transform;
                } while (reader.ReadToNextSibling("PlacedOccurrence"));
            }
            reader.ReadToNextSibling("CoordinateSystems");
            if (reader.ReadToDescendant("CoordinateSystem"))
            {
                do
                {
                    Matrix4x4 csys = new Matrix4x4();
                    csys.FromString(reader.GetAttribute("CS"));
                    string fingerprintText = reader.ReadElementString("CoordinateSystem");
                    ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fingerprintText);
                    LegacyPlacementInfo(fp).CoordinateSystem = csys;
                } while (reader.ReadToNextSibling("CoordinateSystem"));
            }
            reader.ReadToNextSibling("PlacedOccurrencesAnim");
            if (reader.ReadToDescendant("PlacedOccurrenceAnim"))
            {
                Matrix4x4 animTransform;
                do
                {
                    animTransform = new Matrix4x4();
                    animTransform.FromString(reader.GetAttribute("LTA"));
                    string fingerprintText = reader.ReadElementString("PlacedOccurrenceAnim");
                    ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fingerprintText);
                    LegacyPlacementInfo(fp).AnimationPlacement = animTransform;
                } while (reader.ReadToNextSibling("PlacedOccurrenceAnim"));
            }
            reader.ReadToNextSibling("CoordinateSystemsAnim");
            if (reader.ReadToDescendant("CoordinateSystemAnim"))
            {
                do
                {
                    Matrix4x4 animCsys = new Matrix4x4();
                    animCsys.FromString(reader.GetAttribute("CSA"));
                    string fingerprintText = reader.ReadElementString("CoordinateSystemAnim");
                    ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(fingerprintText);
                    LegacyPlacementInfo(fp).AnimationCoordinateSystem = animCsys;
                } while (reader.ReadToNextSibling("CoordinateSystemAnim"));
            }

            foreach (KeyValuePair<ICoreFingerprint, PlacementInfo> pair in placement)
            {
                pair.Value.FillInMissingInformation();
            }
        }

        /// <summary>
        /// Get-or-create: TryGetValue leaves info null when the key is absent, and a new empty
        /// PlacementInfo is then stored under the fingerprint and returned.
        /// </summary>
        private PlacementInfo LegacyPlacementInfo(ICoreFingerprint placedOccurrenceFingerprint)
        {
            PlacementInfo info;
            placement.TryGetValue(placedOccurrenceFingerprint, out info);
            if (info == null)
            {
                info = new PlacementInfo();
                placement.Add(placedOccurrenceFingerprint, info);
            }
            return info;
        }

        /// <summary>
        /// Write view as xml data
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<Selmevex.Core.Framework.DynamicObjectModel.DynamicAttributeId, int> idToIndexMap)
        {
            // A view with an owner component is treated as imported. For such a view, balloon
            // fingerprints are left out of both the VO list and the Placement section.
            bool isImportedView = (OwnerComponent != null);

            // The catalog may request a fingerprint-only pass. In that pass only fingerprints are
            // registered: the Name block, camera elements, VO, clipping and queries are skipped.
            // Placement, ColorOverrides and Flashing are still emitted, but without their matrices
            // or colors. Every show-list fingerprint is registered in that pass, balloons
            // included.
            if (!fingerprintCatalog.IsFingerprintOnlyPass)
            {
                writer.WriteStartElement("Name");
                // Version 3 tells ReadXml to read the VO list and the Queries section.
                writer.WriteAttributeString("v", "3");
                writer.WriteAttributeString("isNew", IsNew.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Id", ViewId.ToString());
                if (OwnerCadDoc != null)
                {
                    writer.WriteAttributeString("EntityId", Id.ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteAttributeString("CreatingActionIds", GenerateActionIdText());
                writer.WriteAttributeString("IsDeleted", IsDeleted.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("IsDefault", IsDefault.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("PartBodyCount", PartBodyCount.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("GdtCount", GdtCount.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("SupCount", SupplementalGeometryCount.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ClipX", ClipX.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ClipY", ClipY.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("coc", ColorOverrideCount.ToString(CultureInfo.InvariantCulture));
                // These two counts let ReadXml decide whether to read the ColorOverrides and
                // Flashing sections.
                writer.WriteAttributeString("foc", Flashing.Count().ToString(CultureInfo.InvariantCulture));

                if (CapturedSelectionBoundingBox != null)
                {
                    writer.WriteAttributeString("SelBBox", this.CapturedSelectionBoundingBox.ToString(6));
                }

                writer.WriteAttributeString("RenderMode", RenderMode.ToString());
                if (publishedName != null)
                {
                    writer.WriteAttributeString("PublishedName", publishedName);
                }
                if (nonUniqueName != null)
                {
                    writer.WriteAttributeString("NonUniqueName", nonUniqueName);
                }
                writer.WriteAttributeString("NameWasFixed", nameWasFixed.ToString(CultureInfo.InvariantCulture));
                writer.WriteString(Name);
                writer.WriteEndElement(); // </Name>
                // The camera elements follow Name in the order ReadXml expects, because the reader
                // only moves forward.
                writer.WriteElementString("Projection", Projection.ToString());
                writer.WriteElementString("Position", Position.ToString());
                writer.WriteElementString("UpVector", UpVector.ToString());
                writer.WriteElementString("ViewDirection", ViewDirection.ToString());
                writer.WriteElementString("TargetDistance", TargetDistance.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("WindowSize", WindowSize.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("FieldOfView", FieldOfView.ToString(CultureInfo.InvariantCulture));

                writer.WriteStartElement("VO");
                // References are written with no separator, and ReadXml splits the text on '#', so
                // each reference the catalog returns has to start with '#'.
                foreach (ICoreFingerprint fp in EntitiesToShow.Where(fp => !isImportedView || !fp.IsBalloon))
                {
                    writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(fp));
                }
                writer.WriteEndElement();
            }
            else  // Only gather fingerprints.
            {
                foreach (ICoreFingerprint fp in EntitiesToShow)
                {
                    fingerprintCatalog.AddToOrUpdateCatalog(fp);
                }
            }


            // Placed occurrences and coordinate systems
            writer.WriteStartElement("Placement");
            // Writes one P element per placement: the four matrix attributes in the full pass, and
            // the catalog reference as text in both passes.
            foreach (KeyValuePair<ICoreFingerprint, PlacementInfo> kv in Placement.Where(kv => !isImportedView || !kv.Key.IsBalloon))
            {
                writer.WriteStartElement("P");
                if (!fingerprintCatalog.IsFingerprintOnlyPass)
                {
                    writer.WriteAttributeString("T", kv.Value.Placement.ToString());
                    writer.WriteAttributeString("C", kv.Value.CoordinateSystem.ToString());
                    writer.WriteAttributeString("TA", kv.Value.AnimationPlacement.ToString());
                    writer.WriteAttributeString("CA", kv.Value.AnimationCoordinateSystem.ToString());
                }
                writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(kv.Key));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // Color overrides
            writer.WriteStartElement("ColorOverrides");
            foreach (KeyValuePair<ICoreFingerprint, Color4f> kv in ColorOverride)
            {
                writer.WriteStartElement("O");
                // The color attribute is omitted for a null color, and ReadColorOverrides reads
                // that back as null.
                if (!fingerprintCatalog.IsFingerprintOnlyPass && kv.Value != null)
                {
                    writer.WriteAttributeString("color", kv.Value.ToString());
                }
                writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(kv.Key));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // Flashing states
            writer.WriteStartElement("Flashing");
            foreach (ICoreFingerprint fp in Flashing)
            {
                writer.WriteStartElement("O");
                writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(fp));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            if (!fingerprintCatalog.IsFingerprintOnlyPass)
            {
                writer.WriteStartElement("ClippingPlanes");
                // These flags tell ReadXml whether BoxClippingPlaneInfo and
                // DisabledClippingOccurrenceIds follow. They are written before the ClippingPlane
                // children because an element's attributes have to be written before its content.
                if (boxClippingPlaneInfo != null)
                {
                    writer.WriteAttributeString("haveBoxInfo", "true");
                    if (boxClippingPlaneInfo.disabledClippingOccurrenceIds.Count > 0)
                    {
                        writer.WriteAttributeString("haveDisabledClippingOccurrenceIds", "true");
                    }
                }
                foreach (Plane3d clippingPlane in ClippingPlanes)
                {
                    writer.WriteStartElement("ClippingPlane");
                    writer.WriteString(clippingPlane.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                if (boxClippingPlaneInfo != null)
                {
                    writer.WriteStartElement("BoxClippingPlaneInfo");
                    writer.WriteAttributeString("PR", boxClippingPlaneInfo.primaryClippingPlane.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("M", boxClippingPlaneInfo.margin.ToString(CultureInfo.InvariantCulture));
                    // Exactly six BoxPlane entries are written, and ReadXml reads them back by
                    // position.
                    for (int boxClippingPlaneIndex = 0; boxClippingPlaneIndex < 6; boxClippingPlaneIndex++)
                    {
                        writer.WriteStartElement("BoxPlane");
                        writer.WriteAttributeString("E", boxClippingPlaneInfo.enabled[boxClippingPlaneIndex].ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("V0", boxClippingPlaneInfo.v0[boxClippingPlaneIndex].ToString());
                        writer.WriteAttributeString("V1", boxClippingPlaneInfo.v1[boxClippingPlaneIndex].ToString());
                        writer.WriteAttributeString("V2", boxClippingPlaneInfo.v2[boxClippingPlaneIndex].ToString());
                        writer.WriteAttributeString("V3", boxClippingPlaneInfo.v3[boxClippingPlaneIndex].ToString());
                        writer.WriteAttributeString("T", boxClippingPlaneInfo.transform[boxClippingPlaneIndex].ToString());
                        writer.WriteAttributeString("P", boxClippingPlaneInfo.placement[boxClippingPlaneIndex].ToString());
                        writer.WriteAttributeString("C", boxClippingPlaneInfo.coordinateSystem[boxClippingPlaneIndex].ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    if (boxClippingPlaneInfo.disabledClippingOccurrenceIds.Count > 0)
                    {
                        writer.WriteStartElement("DisabledClippingOccurrenceIds");
                        // Joins the ids with commas and no trailing comma; for example, ids 3 and
                        // 7 give "3,7", which ReadXml splits back into 3 and 7.
                        int count = boxClippingPlaneInfo.disabledClippingOccurrenceIds.Count;
                        int index = 0;
                        StringBuilder sb = new StringBuilder();
                        foreach (int id in boxClippingPlaneInfo.disabledClippingOccurrenceIds)
                        {
                            index++;
                            sb.Append(id); 
                            if (index < count)
                            {
                                sb.Append(",");
                            }
                        }
                        writer.WriteAttributeString("Ids", sb.ToString()); 
                        writer.WriteEndElement();
                    }
                }
            }
            if (!fingerprintCatalog.IsFingerprintOnlyPass)
            {
                writer.WriteStartElement("Queries");
                foreach(ViewQueryInfo query in queries)
                {
                    writer.WriteStartElement("Query");
                    writer.WriteAttributeString("actionId", query.QueryActionId.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("opacity", query.OpacityPercent.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.ViewType; }
        }

        /// <summary>
        /// The recipe attribute is named for a list, but only the single ActionId is written.
        /// </summary>
        private string GenerateActionIdText()
        {
            return ActionId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts a comma-separated list and keeps the first entry. ",12,15" and "12,15" both give
        /// 12, because empty entries are dropped, and an empty or all-comma string gives -1.
        /// </summary>
        private void ParseActionIdsText(string actionIdsText)
        {
            string[] ids = actionIdsText.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length == 0)
            {
                ActionId = -1;
            }
            else
            {
                ActionId = Int32.Parse(ids[0]);
            }
        }

        #region Equals

        /// <summary>
        /// Identity is the ViewId alone. Views with the same ViewId are equal even when their
        /// cameras or lists differ, which makes a DeepCopy equal to its source. GetHashCode below
        /// agrees with this.
        /// </summary>
        public bool Equals(INamedView other)
        {
            return other != null && ViewId.Equals(other.ViewId);
        }

        /// <summary>
        /// Camera comparisons delegate to the camera settings object and ignore the view's lists.
        /// </summary>
        public bool Equals(ICameraSettings other)
        {
            return cameraSettings.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as INamedView);
        }

        public bool EqualsExact(ICameraSettings other)
        {
            return cameraSettings.EqualsExact(other);
        }

        public bool EqualsApparent(ICameraSettings other)
        {
            return cameraSettings.EqualsApparent(other);
        }

        /// <summary>
        /// Compares the show lists and clipping planes, plus a count check on annotations; camera,
        /// placements, color overrides and flashing are not compared. Any view that is not a
        /// NamedView is unequal.
        /// </summary>
        public bool EqualsIgnoreCameraAndPlacement(INamedView otherView, ICadProduct product)
        {
            NamedView namedView = otherView as NamedView;
            if (namedView == null)
            {
                return false;
            }

            if (EntitiesToShowCount != namedView.EntitiesToShowCount)
            {
                return false;
            }
            if (AnnotationCount != namedView.AnnotationCount)
            {
                return false;
            }
            if (CompareEntitiesToHideOrShow(namedView, product) == false)
            {
                return false;
            }
            if (CompareClippingPlanes(namedView) == false)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return viewId.GetHashCode();
        }

        #endregion

        #region Annotations

        public void ClearAnnotations()
        {
            annotations.Clear();
            UpdateCount++;
        }

        #endregion Annotations


        #region Hide / Show List

        /// <summary>
        /// Adding a fingerprint already in the list leaves the content unchanged, because the
        /// indexer overwrites the entry, but both counters still rise. The value stored is true.
        /// </summary>
        public void AddEntityToShow(ICoreFingerprint fp)
        {
            entitiesToShow[fp] = true;
            VisibilityUpdateCount++;
            UpdateCount++;
        }

        /// <summary>
        /// Both counters rise even when the fingerprint was absent; the return value tells whether
        /// anything was removed.
        /// </summary>
        public bool RemoveEntityToShow(ICoreFingerprint fp)
        {
            VisibilityUpdateCount++;
            UpdateCount++;
            return entitiesToShow.Remove(fp);
        }

        public int EntitiesToShowCount { get { return entitiesToShow.Count; } }
        public IEnumerable<ICoreFingerprint> EntitiesToShow { get { return entitiesToShow.Keys; } }

        /// <summary>
        /// The counters rise only when there was something to clear.
        /// </summary>
        public void ClearEntitiesToShow()
        {
            if (entitiesToShow.Count > 0)
            {
                entitiesToShow.Clear();
                VisibilityUpdateCount++;
                UpdateCount++;
            }
        }

        public IEnumerable<KeyValuePair<ICoreFingerprint, PlacementInfo>> Placement { get { return placement; } }
        /// <summary>
        /// Returns null when the fingerprint has no placement.
        /// </summary>
        public PlacementInfo GetPlacement(ICoreFingerprint fp)
        {
            PlacementInfo ret;
            placement.TryGetValue(fp, out ret);
            return ret;
        }
        public int PlacementCount { get { return placement.Count; } }

        public bool IsEntityInHideShowCollection(ICoreFingerprint fp)
        {
            return entitiesToShow.ContainsKey(fp);
        }

        #endregion Hide / Show List

        #region Color Overrides

        public IEnumerable<KeyValuePair<ICoreFingerprint, Color4f>> ColorOverride { get { return colorOverride; } }
        public Color4f GetColorOverride(ICoreFingerprint fp)
        {
            Color4f ret;
            colorOverride.TryGetValue(fp, out ret);
            return ret;
        }
        public int ColorOverrideCount { get { return colorOverride.Count; } }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the fingerprint already has an override. A
        /// null color is accepted and is saved without a color attribute.
        /// </summary>
        public void AddColorOverride(ICoreFingerprint fp, Color4f color)
        {
            colorOverride.Add(fp, color);
            UpdateCount++;
        }

        public void ClearColorOverrides()
        {
            colorOverride.Clear();
            UpdateCount++;
        }

        #endregion Color Overrides

        #region Flashing

        public IEnumerable<ICoreFingerprint> Flashing { get { return flashing; } }

        /// <summary>
        /// Counts as an update even when nothing was removed.
        /// </summary>
        public bool RemoveColorOverride(ICoreFingerprint fingerprint)
        {
            UpdateCount++;
            return colorOverride.Remove(fingerprint);
        }

        public void ClearFlashingStates()
        {
            flashing.Clear();
            UpdateCount++;
        }

        /// <summary>
        /// Adding a fingerprint that is already flashing, or removing one that is not, leaves the
        /// set unchanged but still bumps UpdateCount.
        /// </summary>
        public void SetFlashing(ICoreFingerprint fingerprint, bool state)
        {
            if (state)
            {
                flashing.Add(fingerprint);
            }
            else
            {
                flashing.Remove(fingerprint);
            }
            UpdateCount++;
        }

        #endregion Flashing

        /// <summary>
        /// Moves the camera with Transform, then maps each clipping plane in place: its point as a
        /// position and its normal with TransformNormal. The plane edits add no UpdateCount bump
        /// beyond the one Transform makes.
        /// </summary>
        public void TransformView(Matrix4x4 transform)
        {
            Transform(transform);
            foreach (Plane3d clippingPlane in ClippingPlanes)
            {
                clippingPlane.PointOnPlane = transform.TransformPosition(clippingPlane.PointOnPlane);
                clippingPlane.NormalVector = transform.TransformNormal(clippingPlane.NormalVector);
            }
        }

        /// <summary>
        /// Produces a copy for another document that keeps the same owner component.
        /// </summary>
        public INamedView DeepCopy(ICadDocument newOwnerDocument)
        {
            return DeepCopyView(newOwnerDocument, OwnerComponent);
        }

        /// <summary>
        /// Keeps the source's ViewId, so the copy Equals the source. Camera settings are copied
        /// first, then every collection is rebuilt through the Add methods. Annotations,
        /// placements, box clipping info and clipping planes get their own copies, while color
        /// values, section caps and queries are added as they are. Because those Add calls bump
        /// UpdateCount, the copy's count is set to the source's at the end.
        /// </summary>
        private INamedView DeepCopyView(ICadDocument newOwnerDocument, ICadDagComponent newOwnerComponent)
        {
            NamedView namedView = new NamedView(viewId,Name, renderMode, ActionId, newOwnerDocument,newOwnerComponent);
            namedView.CopySettingsFrom(this);
            namedView.RenderMode = RenderMode;
            namedView.IsDefault = IsDefault;
            namedView.IsDeleted = IsDeleted;
            namedView.PublishedName = PublishedName;
            namedView.PartBodyCount = PartBodyCount;
            namedView.GdtCount = GdtCount;
            namedView.SupplementalGeometryCount = SupplementalGeometryCount;
            namedView.CapturedSelectionBoundingBox = CapturedSelectionBoundingBox;
            namedView.PromotedFromFingerprint = PromotedFromFingerprint;
            if (ClippingPlaneInfo != null)
            {
                namedView.ClippingPlaneInfo = ClippingPlaneInfo.DeepCopy();
            }
            foreach (ICoreFingerprint fp in EntitiesToShow)
            {
                namedView.AddEntityToShow(fp);
            }
            foreach (ICadAnnotation annotation in Annotations)
            {
                namedView.AddAnnotation(annotation.DeepCopy());
            }
            foreach (KeyValuePair<ICoreFingerprint, PlacementInfo> kv in Placement)
            {
                namedView.AddPlacement(kv.Key, kv.Value.DeepCopy());
            }
            foreach (Plane3d clippingPlane in ClippingPlanes)
            {
                namedView.AddClippingPlane(new Plane3d(clippingPlane));
            }
            foreach (KeyValuePair<ICoreFingerprint, Color4f> kv in colorOverride)
            {
                namedView.AddColorOverride(kv.Key, kv.Value);
            }
            foreach (ICoreFingerprint fp in flashing)
            {
                namedView.SetFlashing(fp, true);
            }
            foreach (ICadSupplementalGeometry capGeometry in SectionCapGeometry)
            {
                namedView.AddSectionCapGeometry(capGeometry);
            }
            foreach(ViewQueryInfo query in Queries)
            {
                namedView.AddQuery(query);
            }
            namedView.UpdateCount = UpdateCount;
            return namedView;
        }

        /// <summary>
        /// DeepCopy already keeps the ViewId; this also carries the document entity Id over through
        /// ChangeId, so the copy shares both ids with the source.
        /// </summary>
        public INamedView DeepCopyAndPreserveId(ICadDocument newOwnerDocument)
        {
            NamedView cadView = (NamedView)DeepCopy(newOwnerDocument);
            cadView.ChangeId(Id);
            return cadView;
        }

        /// <summary>
        /// Produces a copy kept in the same document but owned by another component.
        /// </summary>
        public INamedView DeepCopy(ICadDagComponent newOwnerComponent)
        {            
            return DeepCopyView(OwnerCadDoc, newOwnerComponent);
        }

        public INamedView DeepCopy(ICadDocument newOwnerDocument, ICadDagComponent newOwnerComponent)
        {
            return DeepCopyView(newOwnerDocument, newOwnerComponent);
        }

        /// <summary>
        /// Create a new NamedView assuming this NamedView lives in the root assembly and its entities must
        /// refer to the assembly component as necessary.
        /// </summary>
        /// <param name="ownerOccurrence"></param>
        /// <param name="product"></param>
        /// <returns></returns> 
        public INamedView TransformWithRespectToOwnerOccurrence(ICadComponentOccurrence ownerOccurrence, ICadProduct product)
        {
            if (ownerOccurrence == null)
            {
                return this;
            }
            if (ownerOccurrence.GetDepth() <= 1)
            {
                if (PromotedFromFingerprint != null)
                {
                    ownerOccurrence = product.FindOccurrenceByFingerprint(PromotedFromFingerprint);
                    if (ownerOccurrence == null)
                    {
                        return this;
                    }
                }
                else
                {
                    return this;
                }
            }

            // The copy keeps both ids. Its show list and placements are then cleared and rebuilt
            // with fingerprints moved under the owner occurrence's path. The owner's fingerprint
            // has to be an OccurrenceFingerprint, or the cast throws InvalidCastException.
            NamedView newNamedView = (NamedView)DeepCopyAndPreserveId(OwnerCadDoc);
            OccurrenceFingerprint ownerFingerprint = (OccurrenceFingerprint)ownerOccurrence.Fingerprint;
            Dictionary<ICoreFingerprint, ICoreFingerprint> fromOldToNew = new Dictionary<ICoreFingerprint, ICoreFingerprint>(EntitiesToShowCount);
            newNamedView.ClearEntitiesToShow();
            foreach (ICoreFingerprint fp in EntitiesToShow)
            {
                // A show-list fingerprint that cannot be moved keeps its original value. The
                // old-to-new pairs are recorded so that placements for the same fingerprints reuse
                // the result instead of rebuilding the path.
                ICoreFingerprint newFp = ChangeFingerprintOwner(fp, ownerFingerprint, product) ?? fp;
                if (newFp != null)
                {
                    fromOldToNew[fp] = newFp;
                    newNamedView.AddEntityToShow(newFp);
                }
            }
            newNamedView.ClearPlacedOccurrencesAndCoordinateSystems();
            foreach (KeyValuePair<ICoreFingerprint, PlacementInfo> kv in Placement)
            {
                ICoreFingerprint newFp;
                fromOldToNew.TryGetValue(kv.Key, out newFp);
                // Placements whose fingerprint is neither in the map nor movable are dropped from
                // the copy. The copy receives this view's PlacementInfo objects themselves, so
                // changing one of them affects both views.
                if (newFp == null)
                {
                    newFp = ChangeFingerprintOwner(kv.Key, ownerFingerprint, product);
                }
                if (newFp != null)
                {
                    newNamedView.AddPlacement(newFp, kv.Value);
                }
            }
            // The camera and the copy's clipping planes are moved by the owner occurrence's fully
            // resolved transform. Those planes are separate Plane3d objects made by DeepCopyView,
            // so this view's planes stay unchanged.
            Matrix4x4 transformDueToAssembly = ownerOccurrence.GetFullyResolvedTransform();
            newNamedView.Transform(transformDueToAssembly);
            foreach (Plane3d clippingPlane in newNamedView.ClippingPlanes)
            {
                clippingPlane.PointOnPlane = transformDueToAssembly.TransformPosition(clippingPlane.PointOnPlane);
                clippingPlane.NormalVector = transformDueToAssembly.TransformNormal(clippingPlane.NormalVector);
            }
            return newNamedView;
        }

        /// <summary>
        /// Moves the camera only. Clipping planes are handled by TransformView and
        /// TransformWithRespectToOwnerOccurrence.
        /// </summary>
        public void Transform(Matrix4x4 transform)
        {
            UpdateCount++;
            cameraSettings.Transform(transform);
        }

        /// <summary>
        /// Dispatches on the fingerprint type. Occurrence fingerprints get a rebuilt path. GDT and
        /// supplemental geometry occurrence fingerprints rebuild their parent occurrence path and
        /// wrap it again with the same GDT or geometry fingerprint, returning null when the parent
        /// cannot be rebuilt. EntityIdFingerprint and BodyOccurrenceCaxFingerprint values are
        /// returned unchanged, and any other type throws.
        /// </summary>
        private static ICoreFingerprint ChangeFingerprintOwner(ICoreFingerprint originalFingerprint,
            OccurrenceFingerprint newOwnerFingerprint, ICadProduct product)
        {
            OccurrenceFingerprint occurrenceFp = originalFingerprint as OccurrenceFingerprint;
            if (occurrenceFp != null)
            {
                return CreateOccurrenceFingerprintWithNewOwner(occurrenceFp, newOwnerFingerprint, product);
            }
            GdtOccurrenceFingerprint gdtOccurrenceFp = originalFingerprint as GdtOccurrenceFingerprint;
            if (gdtOccurrenceFp != null)
            {
                OccurrenceFingerprint out_fp = CreateOccurrenceFingerprintWithNewOwner(
                    gdtOccurrenceFp.ParentOccurrenceFingerprint, newOwnerFingerprint, product);
                if (out_fp == null)
                {
                    return null;
                }
                return new GdtOccurrenceFingerprint(out_fp, gdtOccurrenceFp.GdtFingerprint);
            }
            SupplementalGeometryOccurrenceFingerprint supplementalGeometryOccurrenceFp = originalFingerprint as SupplementalGeometryOccurrenceFingerprint;
            if (supplementalGeometryOccurrenceFp != null)
            {
                OccurrenceFingerprint out_fp = CreateOccurrenceFingerprintWithNewOwner(supplementalGeometryOccurrenceFp.ParentOccurrenceFingerprint, newOwnerFingerprint, product);
                if (out_fp == null)
                {
                    return null;
                }
                return new SupplementalGeometryOccurrenceFingerprint(out_fp, supplementalGeometryOccurrenceFp.SupplementalGeometryFingerprint);
            }
            EntityIdFingerprint entityIdFingerprint = originalFingerprint as EntityIdFingerprint;
            if (entityIdFingerprint != null)
            {
                return entityIdFingerprint;
            }
            BodyOccurrenceCaxFingerprint bodyOccurrenceCaxFingerprint = originalFingerprint as BodyOccurrenceCaxFingerprint;
            if (bodyOccurrenceCaxFingerprint != null)
            {
                return bodyOccurrenceCaxFingerprint;
            }
            throw new Exception("Unsupported type of fingerprint in view!");
        }

        /// <summary>
        /// Rebuilds an occurrence path so that it hangs under newOwnerFingerprint. Example: the
        /// original path has instances I_A, I_B, I_C with components A, B, C, and the owner path
        /// J_X, J_Y has a leaf component resolving to B's entity. The first loop keeps I_C and
        /// stops at I_B. The second loop keeps I_B if it resolves to the same instance as J_Y, then
        /// stops when I_A and J_X differ. The rest of the owner path is then prepended, giving J_X,
        /// I_B, I_C.
        /// </summary>
        private static OccurrenceFingerprint CreateOccurrenceFingerprintWithNewOwner(
            OccurrenceFingerprint originalFingerprint,
            OccurrenceFingerprint newOwnerFingerprint, ICadProduct product)
        {
            IList<InstanceFingerprint> originalPath = originalFingerprint.Path;
            IList<InstanceFingerprint> newPath = newOwnerFingerprint.Path;
            List<InstanceFingerprint> modifiedPath = new List<InstanceFingerprint>();

            // Both indexes start at the leaf end of their paths, and modifiedPath is built from
            // the leaf upward by inserting at position 0.
            int origPathIndex = originalPath.Count - 1;
            int newPathIndex = newPath.Count - 1;
            // The owner path needs at least one instance. Its leaf component's entity is the
            // anchor searched for in the original path.
            ICadEntity leafOfNewOwnerPath = product.FindEntityByFingerprint(newPath[newPath.Count - 1].ComponentFingerprint); // find leaf of newOwnerFingerprint, will be used to search backwards in original fingerprint

            InstanceFingerprint origInstance;
            for (; origPathIndex >= 0; origPathIndex--) // search backwards from originalFingerprint to find match with leaf of newOwnerFingerprint path, add to the modifiedPath as we jump over those component fps
            {
                origInstance = originalPath[origPathIndex];
                if (product.FindEntityByFingerprint(origInstance.ComponentFingerprint) == leafOfNewOwnerPath)
                {
                    break;
                }
                modifiedPath.Insert(0, origInstance);
            }
            // When no component of the original path resolves to that anchor, the fingerprint
            // cannot be moved and null is returned.
            if (origPathIndex < 0)
            {
                return null;
            }
            // use the == on the CadInstance type rather than comparing the instance cad types.  They have different names so they don't match.

            // starting at the leaf, go through each instance in newOwnerFingerprint path backwards, while originalFingerprint path component and newOwnerFingerprint path component are identical, add to modifiedPath
            for (; newPathIndex >= 0; origPathIndex--, newPathIndex--)
            {
                InstanceFingerprint origFingerprint = (origPathIndex < 0) ? null : originalPath[origPathIndex];
                InstanceFingerprint newFingerprint = newPath[newPathIndex];

                ICadInstance origInstanceCad = origFingerprint == null ? null : product.FindInstanceByFingerprint(origFingerprint);
                ICadInstance newInstanceCad = product.FindInstanceByFingerprint(newFingerprint);

                if (origInstanceCad != newInstanceCad) // ran out of things on one path.  origFingerprint path has less, but newOwnerFingerprint path will continue inserting its path entries padded to end of newOwnerFingerprint path
                {
                    break;
                }
                modifiedPath.Insert(0, origFingerprint);
            }
            // add the rest of the instances. if the origFingerprint path is shorter than the newOwnerFingerprint path, this will pad the beginning of origFingerprint path with newOwnerFingerprint path
            while (newPathIndex >= 0)
            {
                InstanceFingerprint newFingerprint = newPath[newPathIndex];
                modifiedPath.Insert(0, newFingerprint);
                newPathIndex--;
            }
            // Returns null when the rebuilt path matches no occurrence in the product.
            return (OccurrenceFingerprint)product.FindOccurrenceByPath(modifiedPath, out _)?.Fingerprint;
        }

        /// <summary>
        /// Swaps one fingerprint for another in the show list and in the placements, keeping the
        /// placement's PlacementInfo. The counters rise even when neither collection holds
        /// searchFp. placement.Add throws if replaceFp already has a placement.
        /// </summary>
        public void ReplaceCollapsedFingerprint(ICoreFingerprint searchFp, ICoreFingerprint replaceFp)
        {
            VisibilityUpdateCount++;
            UpdateCount++;
            if (entitiesToShow.ContainsKey(searchFp))
            {
                RemoveEntityToShow(searchFp);
                AddEntityToShow(replaceFp);
            }
            if (placement.ContainsKey(searchFp))
            {
                PlacementInfo value = placement[searchFp];
                placement.Remove(searchFp);
                placement.Add(replaceFp, value);
            }
        }

        /// <summary>
        /// Re-keys the show list and the placements with the fingerprint that the product-based
        /// update returns for each key. The helper below explains why each key is removed before it
        /// is changed.
        /// </summary>
        public void FixFingerprintEntityIds(ICadProduct product)
        {
            VisibilityUpdateCount++;
            UpdateCount++;
            HashcodeSafeFixup(entitiesToShow, fp => fp.FixFingerprintEntityIds(product));
            HashcodeSafeFixup(placement, fp => fp.FixFingerprintEntityIds(product));
        }

        /// <summary>
        /// Performs the same re-keying, here with AddMissingFingerprintInformation.
        /// </summary>
        public void AddMissingFingerprintInformation(ICadProduct product)
        {
            VisibilityUpdateCount++;
            UpdateCount++;
            HashcodeSafeFixup(entitiesToShow, fp => fp.AddMissingFingerprintInformation(product));
            HashcodeSafeFixup(placement, fp => fp.AddMissingFingerprintInformation(product));
        }

        /// <summary>
        /// Iterates a snapshot list because the dictionary is modified inside the loop. Each key is
        /// removed before the action runs, because the action may change the fingerprint and its
        /// hash code, after which Remove could no longer find the entry. The value is then stored
        /// under whatever key the action returns, overwriting any entry with that key. Keys have to
        /// be CoreFingerprint instances, or the cast throws InvalidCastException.
        /// </summary>
        private static void HashcodeSafeFixup<TValue>(IDictionary<ICoreFingerprint, TValue> dictionary, Func<CoreFingerprint, ICoreFingerprint> action)
        {
            foreach (KeyValuePair<ICoreFingerprint, TValue> kvp in new List<KeyValuePair<ICoreFingerprint, TValue>>(dictionary))
            {
                if (!dictionary.Remove(kvp.Key))
                {
                    throw (new ApplicationException("unable to remove fingerprint from dictionary"));
                }
                dictionary[action((CoreFingerprint)kvp.Key)] = kvp.Value;
            }
        }

        /// <summary>
        /// Removes the whole PlacementInfo entry for the fingerprint. UpdateCount rises even when
        /// nothing was removed.
        /// </summary>
        public bool RemovePlacedOccurrenceAndCoordinateSystem(ICoreFingerprint fingerPrint)
        {
            UpdateCount++;
            return placement.Remove(fingerPrint);
        }

        public void ClearPlacedOccurrencesAndCoordinateSystems()
        {
            UpdateCount++;
            placement.Clear();
        }

        /// <summary>
        /// Dictionary.Add throws when the fingerprint already has a placement.
        /// </summary>
        public void AddPlacement(ICoreFingerprint fp, PlacementInfo placementInfo)
        {
            UpdateCount++;
            placement.Add(fp, placementInfo);
        }

        /// <summary>
        /// Requires equal counts and that every plane of this view is found in the other view by
        /// Plane3d's equality.
        /// </summary>
        private bool CompareClippingPlanes(NamedView other)
        {
            if (ClippingPlaneCount != other.ClippingPlaneCount)
            {
                return false;
            }
            return ClippingPlanes.All(clippingPlane => other.ClippingPlanes.Contains(clippingPlane));
        }

        /// <summary>
        /// Compares what the fingerprints resolve to, not the fingerprints themselves, so different
        /// fingerprints naming the same entity match. Fingerprints that do not resolve are dropped
        /// before the counts are compared. For example, fingerprints f1 and f2 that both resolve to
        /// entity E give a one-entry dictionary.
        /// </summary>
        private bool CompareEntitiesToHideOrShow(NamedView other, IHideableEntityProvider product)
        {
            if (EntitiesToShowCount != other.EntitiesToShowCount)
            {
                return false;
            }
            Dictionary<ICadEntity, bool> entityDictionary = new Dictionary<ICadEntity, bool>();
            Dictionary<ICadEntity, bool> otherEntityDictionary = new Dictionary<ICadEntity, bool>();
            ConvertToHideableEntityDictionary(entitiesToShow, product, entityDictionary);
            ConvertToHideableEntityDictionary(other.entitiesToShow, product, otherEntityDictionary);
            if (entityDictionary.Count != otherEntityDictionary.Count)
            {
                return false;
            }
            return entityDictionary.All(placedPair => otherEntityDictionary.ContainsKey(placedPair.Key));
        }

        /// <summary>
        /// Skips entries whose fingerprint resolves to null. When two fingerprints resolve to one
        /// entity, the later value replaces the earlier one.
        /// </summary>
        private static void ConvertToHideableEntityDictionary(Dictionary<ICoreFingerprint, bool> dictionary, IHideableEntityProvider product, IDictionary<ICadEntity, bool> entityDictionary)
        {
            foreach (KeyValuePair<ICoreFingerprint, bool> pair in dictionary)
            {
                ICadEntity entity = product.FindHideableEntityByFingerprint(pair.Key);
                if (entity != null)
                {
                    entityDictionary[entity] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Internal counter of modifications to the entities to show.
        /// </summary>
        public int VisibilityUpdateCount { get; private set; }

        /// <summary>
        /// Internal counter of modifications.
        /// </summary>
        public int UpdateCount { get; private set; }

        /// <summary>
        /// Each camera property reads and writes the shared cameraSettings object and bumps
        /// UpdateCount on every set, including the sets made inside CameraFitToBbox.
        /// </summary>
        public EViewProjectionMode Projection
        {
            get { return cameraSettings.Projection; }
            set
            {
                cameraSettings.Projection = value;
                UpdateCount++;
            }
        }
        public Vector3d Position
        {
            get { return cameraSettings.Position; }
            set
            {
                cameraSettings.Position = value;
                UpdateCount++;
            }
        }
        public Vector3d UpVector
        {
            get { return cameraSettings.UpVector; }
            set
            {
                cameraSettings.UpVector = value;
                UpdateCount++;
            }
        }
        public Vector3d ViewDirection
        {
            get { return cameraSettings.ViewDirection; }
            set
            {
                cameraSettings.ViewDirection = value;
                UpdateCount++;
            }
        }
        public float TargetDistance
        {
            get { return cameraSettings.TargetDistance; }
            set
            {
                cameraSettings.TargetDistance = value;
                UpdateCount++;
            }
        }
        public float WindowSize
        {
            get { return cameraSettings.WindowSize; }
            set
            {
                cameraSettings.WindowSize = value;
                UpdateCount++;
            }
        }
        public float FieldOfView
        {
            get { return cameraSettings.FieldOfView; }
            set
            {
                cameraSettings.FieldOfView = value;
                UpdateCount++;
            }
        }

        public float ClipX
        {
            get { return cameraSettings.ClipX; }
            set
            {
                cameraSettings.ClipX = value;
                UpdateCount++;
            }
        }
        public float ClipY
        {
            get { return cameraSettings.ClipY; }
            set
            {
                cameraSettings.ClipY = value;
                UpdateCount++;
            }
        }

        /// <summary>
        /// Root assembly component or null when this is a MJ10 file's view.
        /// </summary>
        public ICadDagComponent OwnerComponent { get; }

        /// <summary>
        /// Bodies that are shown in the View only
        /// </summary>
        public int PartBodyCount { get; private set; }


        /// <summary>
        /// GD&T that are shown in the View only
        /// </summary>
        public int GdtCount { get; private set; }

        /// <summary>
        /// Supplemental Geometry that are shown in the View only
        /// </summary>
        public int SupplementalGeometryCount { get; private set; }

        /// <summary>
        /// Copies the camera from another settings object; DeepCopyView passes the source view
        /// here.
        /// </summary>
        public void CopySettingsFrom(ICameraSettings settings)
        {
            UpdateCount++;
            cameraSettings.CopySettingsFrom(settings);
        }
        
        public void AdjustCameraToAvoidClipping(BBox box)
        {
            cameraSettings.AdjustCameraToAvoidClipping(box);
            UpdateCount++;
        }

        public void ViewFitCameraPositionAndTargetDistance(BBox box)
        {
            cameraSettings.ViewFitCameraPositionAndTargetDistance(box);
            UpdateCount++;
        }

        /// <summary>
        /// Fits the camera to a non-empty box while keeping its view direction. The target is the
        /// box center, and the position is derived along the normalized direction using the box's
        /// diagonal size. TargetDistance is measured from that position back to the target, and
        /// WindowSize is half the box size. An empty box changes nothing but still bumps
        /// UpdateCount.
        /// </summary>
        public void CameraFitToBbox(BBox bbox)
        {
            UpdateCount++;
            if (!bbox.IsEmpty())
            {
                Vector3d boxCenter = bbox.Center();
                Vector3d viewDirection = new Vector3d(ViewDirection);
                viewDirection.NormalizeInPlace();
                Vector3d target = boxCenter;
                Position = target.ScaleAndAdd(viewDirection, -bbox.DiagonalSize);
                TargetDistance = (float)Position.DistanceBetween(target);
                WindowSize = (float)(bbox.Size() / 2.0);
                // The clip extents are resized to the new window only when ClipX is positive; a
                // value of -1, which ReadXml stores when the attribute is absent, stays as it is.
                if (ClipX > 0)
                {
                    ClipX = ClipY = WindowSize;
                }
                // AdjustCameraToAvoidClipping runs last, on the already fitted position and
                // distance.
                AdjustCameraToAvoidClipping(bbox);
            }
        }
        /// <summary>
        /// The color is read before removal because it is gone afterwards. If the original
        /// fingerprint is missing, the method throws after bumping UpdateCount. newFingerprint must
        /// not already have an override, or AddColorOverride throws after the original entry has
        /// been removed.
        /// </summary>
        public void ReplaceColorOverrideFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint)
        {
            UpdateCount++;
            Color4f colorOverride = GetColorOverride(originalFingerprint);
            if (!RemoveColorOverride(originalFingerprint))
            {
                throw new Exception(string.Format("Unable to replace color override fingerprint in view '{0}' - the original fingerprint '{1}' cannot be found.", Name, originalFingerprint));
            }
            AddColorOverride(newFingerprint, colorOverride);
        }

        /// <summary>
        /// Follows the same order as the color version: read, remove, then add. newFingerprint must
        /// not already have a placement, or AddPlacement throws after the original entry has been
        /// removed.
        /// </summary>
        public void ReplacePlacementFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint)
        {
            UpdateCount++;
            PlacementInfo placementInfo = GetPlacement(originalFingerprint);
            if (!RemovePlacedOccurrenceAndCoordinateSystem(originalFingerprint))
            {
                throw new Exception(string.Format("Unable to replace placement fingerprint in view '{0}' - the original fingerprint '{1}' cannot be found.", Name, originalFingerprint));
            }
            AddPlacement(newFingerprint, placementInfo);
        }

        /// <summary>
        /// TransformWithRespectToOwnerOccurrence consults PromotedFromFingerprint when the owner
        /// occurrence is at depth 1 or less.
        /// </summary>
        public void ReplacePromotedFromFingerprint(ICoreFingerprint newFingerprint)
        {
            UpdateCount++;
            PromotedFromFingerprint = newFingerprint;
        }

        /// <summary>
        /// Used by import and by the view recipe (ViewCmd) to determine which occurrences will be in this view.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="cadDocument"></param>
        /// <param name="getVisibility"></param>
        /// <param name="occurrencesThatAreUnavailableDueToCollapse"></param>
        /// <param name="validateMode"></param>
        /// <param name="actionIdsToIgnore"></param>
        public static void AddVisibleEntities(NamedView view, ICadDocument cadDocument, Func<ICadOccurrence, EHideFlag> getVisibility, HashSet<int> occurrencesThatAreUnavailableDueToCollapse, bool validateMode, HashSet<int> actionIdsToIgnore)
        {
            AddVisibleEntitiesToView(view, cadDocument, getVisibility, occurrencesThatAreUnavailableDueToCollapse, validateMode, actionIdsToIgnore, false);
            if(view?.Queries != null)
            {
                if (BuildEntityVisibilityMapWithViewQuerySetRemoved(view, cadDocument) is EntityVisibilityMap evm)
                {
                    if (!validateMode)
                    {
                        view.ClearEntitiesToShow();
                    }
                    AddVisibleEntitiesToView(view, cadDocument, o => evm.GetVisibility(o), occurrencesThatAreUnavailableDueToCollapse, validateMode, actionIdsToIgnore, true);
                }
            }
        }

        /// <summary>
        /// Builds a visibility map from the current show list, collects the entities that the
        /// view's queries make visible, and marks each one that the map shows as not visible.
        /// Returns null when no occurrence changed, which tells the caller to keep the first-pass
        /// result. The collected entities are cast to ICadOccurrence, so a non-occurrence entity in
        /// that set would throw InvalidCastException.
        /// </summary>
        private static EntityVisibilityMap BuildEntityVisibilityMapWithViewQuerySetRemoved(NamedView view, ICadDocument cadDocument)
        {
            Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
            EntityVisibilityMap entityVisibilityMap = new EntityVisibilityMap(view.EntitiesToShow, cadDocument, occurrenceIdToSubTreeMap, null);
            HashSet<ICadEntity> visibleEntitiesByViewQuerySet = new HashSet<ICadEntity>();
            EntityVisibilityMap.GetVisibleEntitiesFromViewQueries(cadDocument, view.Queries, visibleEntitiesByViewQuerySet, new Dictionary<int, ICadOccurrence[]>());
            bool changedOccurrences = false;
            foreach (ICadOccurrence occurrence in visibleEntitiesByViewQuerySet.Cast<ICadOccurrence>())
            {
                if (entityVisibilityMap.IsOccurrenceVisible(occurrence))
                {
                    entityVisibilityMap.SetOccurrenceVisible(occurrence, false);
                    changedOccurrences = true;
                }
            }
            if (!changedOccurrences)
            {
                return null;
            }
            return entityVisibilityMap;
        }

        /// <summary>
        /// Works in two phases. The first walks every occurrence except the root and records each
        /// one that is not a view occurrence, not from an ignored action, not hidden and has no
        /// hidden ancestor, together with a flag saying whether its transform is ignored. The
        /// second phase decides which of those reach the show list. In validate mode nothing is
        /// added or counted, but the collapse check can still throw, so validate mode tests whether
        /// a capture is allowed.
        /// </summary>
        private static void AddVisibleEntitiesToView(NamedView view, ICadDocument cadDocument, Func<ICadOccurrence, EHideFlag> getVisibility, HashSet<int> occurrencesThatAreUnavailableDueToCollapse, bool validateMode, HashSet<int> actionIdsToIgnore, bool preventInvalidCapturesWithoutExceptionThrown)
        {
            ICadProduct product = cadDocument.GetProduct();

            Dictionary<ICadOccurrence, bool> visibleOccurrences = new Dictionary<ICadOccurrence, bool>(product.OccurrenceCount);

            if (!validateMode)
            {
                view.ResetVisibleCounts();
            }
            foreach (ICadOccurrence occurrence in product.AllOccurrencesExceptRoot)
            {
                if (occurrence is ICadViewOccurrence || actionIdsToIgnore.Contains(occurrence.ActionId))
                {
                    continue;
                }
                // Only HIDE excludes an occurrence; any other flag value counts as visible.
                EHideFlag visi = getVisibility(occurrence);
                if (visi == EHideFlag.HIDE)
                {
                    continue;
                }

                // In order to avoid transforming entities with respect to assemblies (an error prone, bug-prone solution),
                // check ancestry to make sure none of my ancestors are hidden.  If they are, we don't need to explicitly hide this occurrence.
                bool ancestorHidden = false;
                // The walk climbs through every parent up to the top, root included, so a hidden
                // ancestor at any level excludes this occurrence.
                for (ICadOccurrence p = occurrence.Parent; p != null; p = p.Parent)
                {
                    if (getVisibility(p) == EHideFlag.HIDE)
                    {
                        ancestorHidden = true;
                        break;
                    }
                }
                if (ancestorHidden)
                {
                    continue;
                }
                if (!validateMode)
                {
                    view.CountVisibleEntity(occurrence);
                }
                // A shown assembly with any hidden component below it gets ignoreTransform set to
                // true. It is then not listed itself, and its visible children are listed
                // individually in the second phase instead.
                bool ignoreTransform = false;
                if (visi == EHideFlag.SHOW)
                {
                    // potential problem here if you hide the body in a component and then collapse it.  The body will contribute to the transform calc. Need to check if anything below this component is hidden.  Ugh.  An edge case.
                    if (occurrence is ICadAssemblyOccurrence assemblyOccurrence)
                    {
                        // check components under the assembly occurrence and skip applying the transform if any of them are hidden.
                        ignoreTransform = assemblyOccurrence.GetSubtreeComponentOccurrences().Any(o => getVisibility(o) == EHideFlag.HIDE);
                    }
                }
                visibleOccurrences.Add(occurrence, ignoreTransform);
            }

            foreach (KeyValuePair<ICadOccurrence, bool> kv in visibleOccurrences)
            {
                ICadOccurrence occurrence = kv.Key;
                bool ignoreTransform = kv.Value;
                // GDT, displayable child and body occurrences are listed whenever they are
                // visible, whatever their parents are.
                if (occurrence is ICadGdtOccurrence || occurrence is ICadDisplayableChildOccurrence ||
                    occurrence is ICadBodyOccurrence)
                {
                    if (!validateMode)
                    {
                        view.AddEntityToShow(occurrence.Fingerprint);
                    }
                }
                else
                {
                    ICadOccurrence parent = occurrence.Parent;
                    // Other occurrences are listed when their parent is absent or the root, or
                    // when the parent's recorded flag is true. Example: assembly S is shown, with
                    // component C1 shown and C2 hidden, so S's flag is true; S is not listed, and
                    // C1 is. With C1 and C2 both shown, S is listed and C1 is not, so S stands for
                    // its whole subtree.
                    if (parent == null || parent == product.RootOccurrence || visibleOccurrences[parent])
                    {
                        if (!ignoreTransform)
                        {
                            // An occurrence to be listed under a collapsed assembly throws
                            // CannotTargetEntitiesUnderCollapsedAssemblyException, unless the
                            // query second pass asked for it to be skipped quietly.
                            if (occurrencesThatAreUnavailableDueToCollapse.Contains(occurrence.Id))
                            {
                                if (!preventInvalidCapturesWithoutExceptionThrown)
                                {
                                    throw new CannotTargetEntitiesUnderCollapsedAssemblyException();
                                }
                            }
                            else if (!validateMode)
                            {
                                view.AddEntityToShow(occurrence.Fingerprint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the view against the document and tags each visible entity, and its instance,
        /// GDT or supplemental geometry, with IsShownInAnImportedView. It also records each entity
        /// in occurrenceToViewNamesMap under PublishedName and recounts. Geometry-free assemblies
        /// are then marked visible when every node under their parent has this view's ActionId and
        /// is visible or itself geometry-free. Finally, the show list is rebuilt from the evaluated
        /// view without the collapse rule.
        /// </summary>
        public void OptimizeAndTrackVisibleOccurrences(ICadDocument cadDocument, Dictionary<ICadComponentOccurrence, ICadComponentOccurrence> assemblyOccurrencesWithNoGeometry, MapMap<ICadOccurrence /* visible occurrence */, string /* publishedName */, bool /* is visible */> occurrenceToViewNamesMap, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap, HashSet<int> actionIdsToIgnore)
        {
            UpdateCount++;
            EvaluatedNamedView viewToFlagVisibleOccurrences = new EvaluatedNamedView(this, cadDocument, occurrenceIdToSubTreeMap);
            List<ICadEntity> visibleEntities = viewToFlagVisibleOccurrences.GetAllVisibleOccurrences();
            
            ResetVisibleCounts();
            foreach (ICadOccurrence entity in visibleEntities)
            {
                // Need to set attribute for included occurrences whether they are standalone or in sub assemblies because they need to reflect visibility properly when switching to imported view
                (entity as ICadComponentOccurrence)?.Instance.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
                (entity as ICadGdtOccurrence)?.Gdt.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
                (entity as ICadSupplementalGeometryOccurrence)?.SupplementalGeometry.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
                entity.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true); // if it's a body
                // What I need is a map of all occurrences to the views they are in - including those assemblies with no geometry seen through this view
                // to do that I need to collect all the occurrences in a sub assembly that were included in the current view.
                occurrenceToViewNamesMap[entity, PublishedName] = true;

                // next, keep track of some counters and totals for use later on for computing completeness etc.
                CountVisibleEntity(entity);
            }

            // Indexing the visible entities by occurrence lets the assembly check below test
            // membership with a dictionary lookup.
            Dictionary<ICadOccurrence, ICadEntity> visibleOccurrences = visibleEntities.ToDictionary(e => (ICadOccurrence)e);
            foreach (ICadAssemblyOccurrence assemblyOccurrence in assemblyOccurrencesWithNoGeometry.Keys)
            {
                // The parent has to be an assembly occurrence, or the cast throws
                // InvalidCastException.
                bool allChildrenVisible = ((ICadAssemblyOccurrence)assemblyOccurrence.Parent).Nodes.All(o => o.DagComponent.ActionId == ActionId && (visibleOccurrences.ContainsKey(o) || assemblyOccurrencesWithNoGeometry.ContainsKey(o)));
                if (allChildrenVisible)
                {
                    viewToFlagVisibleOccurrences.SetOccurrenceVisible(assemblyOccurrence, true);
                }
            }
            UpdateViewShowList(cadDocument, viewToFlagVisibleOccurrences, false, actionIdsToIgnore);
        }

        /// <summary>
        /// Track some metadata about the content of the view
        /// </summary>
        /// <param name="occurrence"></param>
        private void CountVisibleEntity(ICadOccurrence occurrence)
        {
            // Part, GDT and supplemental geometry occurrences each raise their own count; other
            // occurrence types are not counted.
            if (occurrence is ICadPartOccurrence)
            {
                PartBodyCount++;
            }
            else if (occurrence is ICadGdtOccurrence)
            {
                GdtCount++;
            }
            else if (occurrence is ICadSupplementalGeometryOccurrence)
            {
                SupplementalGeometryCount++;
            }
        }

        private void ResetVisibleCounts()
        {
            PartBodyCount = 0;
            GdtCount = 0;
            SupplementalGeometryCount = 0;
        }


        /// <summary>
        /// Update my internal lists of entityToSHow/fpsOfVisibleOccurrences based on evaluated view
        /// 
        /// Updates:
        ///   - entitiesToShow
        ///   - fpsOfVisibleOccurrences
        /// </summary>
        /// <param name="document"></param>
        /// <param name="evaluatedView"></param>
        /// <param name="checkCollapseRule">
        ///   - if false, when we encounter a visible occurrence under a collapsed assembly, consider.  
        ///   we are passing false for imports because these occurrences were visible in a collapsed state as imported.
        /// </param>
        public void UpdateViewShowList(ICadDocument document, IEvaluatedNamedView evaluatedView, bool checkCollapseRule, HashSet<int> actionIdsToIgnore)
        {
            // Without the collapse rule the set is empty, so no occurrence can trigger the
            // collapsed-assembly exception. The show list is cleared before AddVisibleEntities
            // lists this view's entities again.
            HashSet<int> occurrencesThatAreUnavailableDueToCollapse = checkCollapseRule ? document.GetProduct().GetOccurrencesThatAreUnavailableDueToCollapse() : new HashSet<int>();
            ClearEntitiesToShow();
            AddVisibleEntities(this, document, evaluatedView.GetVisibility, occurrencesThatAreUnavailableDueToCollapse, false, actionIdsToIgnore);
        }

        /// <summary>
        /// Remove annotations from view who's fingerprint resolves to a glyph occurrence and passes the qualifier.
        /// </summary>
        /// <param name="qualifierFunc">the function executed on glyph occurrences resolved from view fingerprints</param>
        /// <param name="fingerprintResolver">used to resolve a fingerprint to a CadEntity</param>
        /// <returns>returns true if anything was removed from the view</returns>
        public bool RemoveAnnotations(Func<ICadGdtOccurrence, bool> qualifierFunc, IHideableEntityProvider fingerprintResolver)
        {
            // The matching fingerprints are gathered into an array before any removal, since
            // removing while enumerating the dictionary keys would throw. qualifierFunc receives
            // null when a fingerprint does not resolve to a GDT occurrence, so it has to accept
            // null.
            GdtOccurrenceFingerprint[] fingerprints = 
                EntitiesToShow.OfType<GdtOccurrenceFingerprint>().Where(fp => qualifierFunc(fingerprintResolver.FindHideableEntityByFingerprint(fp) as ICadGdtOccurrence)).ToArray();
            foreach(GdtOccurrenceFingerprint fp in fingerprints)
            {
                RemoveEntityToShow(fp);
            }
            return fingerprints.Length > 0;
        }

        public void AddQuery(ViewQueryInfo queryInfo)
        {
            queries.Add(queryInfo);
            UpdateCount++;
        }

        /// <summary>
        /// Removes every query with that action id. UpdateCount rises even when none matched.
        /// </summary>
        public void RemoveQuery(int queryActionId)
        {
            queries.RemoveAll(q=> q.QueryActionId == queryActionId);
            UpdateCount++;
        }

        /// <summary>
        /// A read-only wrapper over the live list; use AddQuery, RemoveQuery or ClearQueries to
        /// change it.
        /// </summary>
        public IList<ViewQueryInfo> Queries => queries.AsReadOnly();

        public void ClearQueries()
        {
            queries.Clear();
            UpdateCount++;
        }

        /// <summary>
        /// Falls back to Name while unset, as PublishedName does; unlike most setters, this one
        /// does not bump UpdateCount.
        /// </summary>
        public string NonUniqueName
        {
            get { return nonUniqueName ?? Name; }
            set { nonUniqueName = value; }
        }

        public bool NameWasFixed
        {
            get { return nameWasFixed; }
            set { nameWasFixed = value; }
        }

        public Vector3d GetLookAtPoint()
        {
            return cameraSettings.GetLookAtPoint();
        }

        /// <summary>
        /// Uses PublishedName, so it shows Name unless a published name is set.
        /// </summary>
        public override string ToString()
        {
            return "NamedView '" + PublishedName + "'"; 
        }
        #region Data
        /// <summary>
        /// Stays null until box clipping is set or read; WriteXml and DeepCopyView test for null
        /// before using it.
        /// </summary>
        private BoxClippingPlaneInfo boxClippingPlaneInfo;
        private bool isDefault;
        private ViewId viewId;
        private bool isDeleted;
        private RenderMode renderMode;
        /// <summary>
        /// Annotations are keyed by annotation Id, and AddAnnotation rejects a repeated Id.
        /// </summary>
        private readonly Dictionary<int, ICadAnnotation> annotations = new Dictionary<int, ICadAnnotation>();
        /// <summary>
        /// The show list. Its keys rely on ICoreFingerprint equality and hashing, which is why
        /// re-keying removes each key before changing it. The values written in this class are
        /// true.
        /// </summary>
        private readonly Dictionary<ICoreFingerprint, bool> entitiesToShow = new Dictionary<ICoreFingerprint, bool>();
        /// <summary>
        /// Holds one PlacementInfo per placed fingerprint; insertions through Add reject
        /// duplicates.
        /// </summary>
        private readonly Dictionary<ICoreFingerprint, PlacementInfo> placement = new Dictionary<ICoreFingerprint, PlacementInfo>();
        private readonly Dictionary<ICoreFingerprint, Color4f> colorOverride = new Dictionary<ICoreFingerprint, Color4f>();
        /// <summary>
        /// Flashing fingerprints, kept as a set so that repeats collapse.
        /// </summary>
        private readonly HashSet<ICoreFingerprint> flashing = new HashSet<ICoreFingerprint>();
        private readonly List<Plane3d> clippingPlanes = new List<Plane3d>();
        private readonly List<ICadSupplementalGeometry> sectionCaps = new List<ICadSupplementalGeometry>();
        /// <summary>
        /// Backs every camera property, the camera Equals overloads and Transform. The field is
        /// readonly, so the settings object is changed in place and never replaced.
        /// </summary>
        private readonly ICameraSettings cameraSettings = new CameraSettings();
        private readonly List<ViewQueryInfo> queries = new List<ViewQueryInfo>();
        /// <summary>
        /// publishedName and nonUniqueName stay null while unset, so their properties fall back to
        /// Name. WriteXml writes each attribute only when it is non-null.
        /// </summary>
        private string publishedName;
        private string nonUniqueName;
        private bool nameWasFixed;
        #endregion
    }
}
