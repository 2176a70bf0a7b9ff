using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;

using Selmevex.Core.Component.Cad.Implementation.Documents.Script;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.UI.Implementation.SharedApplicationComponents;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.CommandSets;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	[Serializable]
	public class NamedView : CadDocEntity, INamedView
	{
		private bool isShowMode;

		private bool isDefault;

		private ViewId viewId;

		private bool isDeleted;

		private RenderMode renderMode;

		private readonly ICadDagComponent ownerComponent;

		private string publishedName;

		private readonly Dictionary<int, ICadAnnotation> annotations = new Dictionary<int, ICadAnnotation>();

		private readonly Dictionary<ICoreFingerprint, bool> entitiesToHideOrShow = new Dictionary<ICoreFingerprint, bool>();

		private readonly Dictionary<ICoreFingerprint, PlacementInfo> placement = new Dictionary<ICoreFingerprint, PlacementInfo>();

		private readonly Dictionary<ICoreFingerprint, Color4f> colorOverride = new Dictionary<ICoreFingerprint, Color4f>();

		private readonly List<Plane3d> clippingPlanes = new List<Plane3d>();

		private readonly List<ICadSupplementalGeometry> sectionCaps = new List<ICadSupplementalGeometry>();

		private readonly ICameraSettings cameraSettings = new CameraSettings();

		/// <summary>
		/// Stores the bounding box of selected entities at the time the user clicks the 'Capture View'
		/// button in the CommandView.
		/// </summary>
		public BBox CapturedSelectionBoundingBox { get; set; } = new BBox();

		/// <summary>
		/// Constructs a new NamedView.
		/// </summary>
		/// <param name="viewId">The view's identifier.</param>
		/// <param name="name">The name of the view (as seen by user)</param>
		/// <param name="renderMode">Style mode in which to show entities</param>
		/// <param name="creatingActionId">ID of most recent action that may have affected what entities are shown in the view.</param>
		/// <param name="isShowMode"><c>true</c> if this view is a "Jump to view at" experience, <c>false</c> if this view only has hidden entities.</param>
		/// <param name="ownerCadDoc"></param>
		/// <param name="ownerComponent"></param>
		/// <returns>A new NamedView.</returns>
		public NamedView(ViewId viewId, string name, RenderMode renderMode, int creatingActionId, bool isShowMode, ICadDocument ownerCadDoc, ICadDagComponent ownerComponent)
			: base(ownerCadDoc, name, true)
		{
			this.ownerComponent = ownerComponent;
			this.viewId = viewId;
			this.renderMode = renderMode;
			this.isShowMode = isShowMode;
			this.actionId = creatingActionId;
		}

		/// <summary>
		/// Used only by CreateViewFromXml. The name is null and the other values are placeholders
		/// until ReadXml fills them. The chained constructor creates a fresh ViewId, which ReadXml
		/// replaces when the recipe has an Id.
		/// </summary>
		private NamedView(ICadDocument ownerCadDoc, ICadDagComponent ownerComponent)
			: this(null, RenderMode.NormalShaded, -1, false, ownerCadDoc, ownerComponent)
		{
		}

		/// <summary>
		/// Constructs a new NamedView.
		/// </summary>
		/// <param name="name">The name of the view (as seen by user)</param>
		/// <param name="renderMode">Style mode in which to show entities</param>
		/// <param name="creatingActionId">ID of most recent action that may have affected what entities are shown in the view.</param>
		/// <param name="isShowMode"><c>true</c> if this view is a "Jump to view at" experience, <c>false</c> if this view only has hidden entities.</param>
		/// <param name="ownerCadDoc"></param>
		/// <param name="ownerComponent"></param>
		/// <returns>A new NamedView.</returns>
		public NamedView(string name, RenderMode renderMode, int creatingActionId, bool isShowMode, ICadDocument ownerCadDoc, ICadDagComponent ownerComponent)
			: this(ViewId.CreateNewId(), name, renderMode, creatingActionId, isShowMode, ownerCadDoc, ownerComponent)
		{
		}

		/// <summary>
		/// Gets or sets the name of the view as shown by user interface.
		/// </summary>
		public string PublishedName
		{
			// A null field falls back to Name, and assigning null restores that fallback. WriteXml
			// writes only an explicitly set value.
			get { return this.publishedName ?? this.Name; }
			set
			{
				this.publishedName = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Generates a new GUID for this view.  
		/// </summary>
		public void GenerateNewId()
		{
			this.viewId = ViewId.CreateNewId();
			this.UpdateCount++;
		}

		/// <summary>
		/// Gets an enumerable collection of all the entities affected by this view.
		/// </summary>
		public IEnumerable<ICoreFingerprint> AllEntities { get { return this.entitiesToHideOrShow.Keys.Concat(this.placement.Keys); } }

		#region Entity visibility and view support

		/// <summary>
		/// Refreshes the view in a DAG by first removing dead entities, then re-reading the CAX file and resolving fingerprints.
		/// </summary>
		/// <param name="product">Product containing occurrences and hide/show to reference when resolving fingerprints</param>
		/// <param name="args">Command argument containing ActionId and CommandName for described problem</param>
		/// <param name="outputArgs"></param>
		/// <param name="isUpdateRecipe">Tells whether to actually remove old fingerprints/entities or just warn about them.</param>
		public void Refresh(ICadProduct product, ICommandArgs args, ref ICommandOutputArgs outputArgs, bool isUpdateRecipe)
		{
			// Without a root assembly nothing is checked and no warnings are added.
			if (product.RootAssembly == null)
			{
				return;
			}

			this.RefreshHiddenEntities(product, args, ref outputArgs, isUpdateRecipe);
			this.RefreshPlacedOccurrences(product, args, ref outputArgs, isUpdateRecipe);
		}

		/// <summary>
		/// Refresh the view hide list in a DAG by removing entities previously
		/// deleted in a part document.  If that particular part branch is not
		/// part of the DAG, its entities will be discarded as well - Reset with
		/// a List if this is required
		/// </summary>
		/// <param name="product">Product containing occurrences and hide/show to reference when resolving fingerprints</param>
		/// <param name="args">Command argument</param>
		/// <param name="outputArgs"></param>
		/// <param name="isUpdateRecipe">Tells whether to actually remove old fingerprints/entities or just warn about them.</param>
		private void RefreshHiddenEntities(IHideableEntityProvider product, ICommandArgs args, ref ICommandOutputArgs outputArgs, bool isUpdateRecipe)
		{
			// Dead fingerprints are collected first and removed afterwards, because the check
			// enumerates the live key collection, which must not change during that loop. With
			// isUpdateRecipe false, warnings are still reported but nothing is removed.
			List<ICoreFingerprint> removeList = new List<ICoreFingerprint>();

			// Fill in dead occurrence list {remove later}
			this.BuildDeadOccurrenceAndProblemList(product, removeList, outputArgs, args, this.EntitiesToHideOrShow, "Lost a visibility state");

			// Remove dead occurrences
			if (isUpdateRecipe && removeList.Count > 0)
			{
				foreach (ICoreFingerprint fp in removeList)
				{
					this.RemoveEntityToHideOrShow(fp);
				}
			}
		}

		private void BuildDeadOccurrenceAndProblemList(
			IHideableEntityProvider product,
			ICollection<ICoreFingerprint> deadEntityFingerprints,
			ICommandOutputArgs outArgs,
			ICommandArgs args,
			IEnumerable<ICoreFingerprint> fingerprints,
			string description)
		{
			// outArgs must be non-null whenever a fingerprint does not resolve.
			foreach (var fp in fingerprints)
			{
				if (product.FindHideableEntityByFingerprint(fp) == null)
				{
					deadEntityFingerprints.Add(fp);
					this.FormatWarning(fp, args, description, outArgs);
				}
			}
		}

		private void FormatWarning(ICoreFingerprint fp, ICommandArgs args, string description, ICommandOutputArgs outArgs)
		{
			// Any command name other than "ViewCmd" is reported as an animation frame.
			string viewOrFrame = args.CommandName == "ViewCmd" ? "view" : "animation frame";

			string message = string.Format(CultureInfo.InvariantCulture,
				"{0} in {1} '{2}'", description, viewOrFrame, this.Name);
			outArgs.AddProblem(new CommandArgumentProblems(args.ActionId, args.CommandName, fp.GetTargetName(), ECommandErrorClassification.Warning, message));
		}

		/// <summary>
		/// Refresh the view in a DAG with respect to valid Placed Occurrences by
		/// first removing dead Placed Occurrences, then updating valid fingerprints in the CAX.
		/// </summary>
		/// <param name="product">Product containing occurrences and hide/show to reference when resolving fingerprints</param>
		/// <param name="args">Command argument</param>
		/// <param name="outputArgs"></param>
		/// <param name="isUpdateRecipe">Tells whether to actually remove old fingerprints/entities or just warn about them.</param>
		private void RefreshPlacedOccurrences(IHideableEntityProvider product, ICommandArgs args, ref ICommandOutputArgs outputArgs, bool isUpdateRecipe)
		{
			// Collected before removal for the same reason as in RefreshHiddenEntities.
			List<ICoreFingerprint> removeList = new List<ICoreFingerprint>();

			// Fill in dead Placed Occurrence list {remove later}
			this.BuildDeadOccurrenceAndProblemList(product, removeList, outputArgs, args, this.placement.Keys, "Lost a placed occurrence");

			// Remove dead Placed Occurrences
			if (isUpdateRecipe && removeList.Count > 0)
			{
				foreach (ICoreFingerprint fp in removeList)
				{
					this.RemovePlacedOccurrenceAndCoordinateSystem(fp);
				}
			}
		}

		#endregion Entity visibility and view support

		public ViewId ViewId { get { return this.viewId; } }

		public bool IsDeleted
		{
			// Setting the current value returns early, so observers are notified only on a real
			// change. On a change with a non-null OwnerComponent, every view occurrence of that
			// component that points at this view is notified.
			get { return this.isDeleted; }
			set
			{
				if (this.isDeleted == value)
				{
					return;
				}

				this.UpdateCount++;
				this.isDeleted = value;
				if (this.OwnerComponent == null)
				{
					return;
				}

				foreach (ICadViewOccurrence occurrence in this.OwnerComponent.Occurrences.SelectMany(i => i.ViewNodes.Where(n => n.View == this)))
				{
					occurrence.NotifyObservers();
				}
			}
		}

		public bool IsDefault
		{
			get { return this.isDefault; }
			set
			{
				this.isDefault = value;
				this.UpdateCount++;
			}
		}

		#region Render Mode

		/// <summary>
		/// Gets or sets the mode used to render entities associated with this view.
		/// </summary>
		public RenderMode RenderMode
		{
			get
			{
				return this.renderMode;
			}

			set
			{
				this.renderMode = value;
				this.UpdateCount++;
			}
		}

		#endregion Render Mode

		#region Clipping Planes

		/// <summary>
		/// Gets the number of clipping planes in this named view object.
		/// </summary>
		public int ClippingPlaneCount { get { return this.clippingPlanes.Count; } }

		/// <summary>
		/// Gets the clipping planes in this named view as a read only list.
		/// </summary>
		public IEnumerable<Plane3d> ClippingPlanes { get { return this.clippingPlanes.AsReadOnly(); } }

		/// <summary>
		/// Adds a clipping plane into the named view.
		/// </summary>
		/// <param name="plane">The clipping plane to be added</param>
		public void AddClippingPlane(Plane3d plane)
		{
			this.clippingPlanes.Add(plane);
			this.UpdateCount++;
		}

		/// <summary>
		/// Removes all clipping planes from the named view.
		/// </summary>
		public void ClearClippingPlanes()
		{
			this.clippingPlanes.Clear();
			this.UpdateCount++;
		}

		#endregion Clipping Planes

		#region Section Cap Geometry

		public IEnumerable<ICadSupplementalGeometry> SectionCapGeometry { get { return this.sectionCaps.AsReadOnly(); } }


		public void AddSectionCapGeometry(ICadSupplementalGeometry capGeometry)
		{
			this.sectionCaps.Add(capGeometry);
			this.UpdateCount++;
		}

		public void ClearSectionCapGeometry()
		{
			this.sectionCaps.Clear();
			this.UpdateCount++;
		}

		#endregion Section Cap Geometry

		#region Annotations

		/// <summary>
		/// Get the number of annotations present in the named view
		/// </summary>
		public int AnnotationCount { get { return this.annotations.Count; } }

		/// <summary>
		/// Get and enumerable set of Annotations in the view.
		/// </summary>
		public IEnumerable<ICadAnnotation> Annotations { get { return this.annotations.Values; } }

		/// <summary>
		/// Adds a TextNote of a particular alignment and rotation angle to the view.
		/// </summary>
		/// <param name="annotation">Annotation adding to the view</param>
		private void AddAnnotation(ICadAnnotation annotation)
		{
			this.UpdateCount++;
			// A repeated id is ignored, but UpdateCount has already been bumped.
			if (this.annotations.ContainsKey(annotation.Id))
			{
				Console.Out.WriteLine("Annotation already exists");
				return;
			}
			this.annotations.Add(annotation.Id, annotation);
		}

		#endregion Annotations

		/// <summary>
		/// Constructs a new NamedView from a string of xml data contained in xmlTree.
		/// </summary>
		/// <param name="reader">Holds xml and will write to element with this new NamedView's data</param>
		/// <param name="scriptVersion">The version of the script XML being read in.</param>
		/// <param name="fingerprintCatalog">Stores references to entity in XML</param>
		/// <param name="attributeIds">All attribute Ids</param>
		/// <param name="ownerCadDoc">The owner CAD document of this NamedView</param>
		/// <param name="ownerComponent"></param>
		/// <returns>A new NamedView</returns>
		public static INamedView CreateViewFromXml(
			XmlReader reader,
			Version scriptVersion,
			ICadDocument ownerCadDoc,
			ICadDagComponent ownerComponent,
			IFingerprintCatalog fingerprintCatalog,
			AttributeIdAndType[] attributeIds)
		{
			NamedView newView = new NamedView(ownerCadDoc, ownerComponent);
			newView.ReadXml(reader, scriptVersion, fingerprintCatalog, attributeIds);
			return newView;
		}

		public override EntityType TypeOfEntity => EntityType.NamedView;

		protected override ICoreFingerprint CreateFingerprint()
		{
			// Needs a non-null OwnerComponent.
			return new ViewFingerprint(this.Name, this.OwnerComponent.Fingerprint);
		}

		/// <summary>
		/// The reader is forward-only and moves with ReadToNextSibling, so elements must be read in
		/// the order WriteXml writes them: Name, Projection, Position, UpVector, ViewDirection,
		/// TargetDistance, WindowSize, FieldOfView, the hide/show list, Placement, ColorOverrides,
		/// ClippingPlanes. Elements are read only when scriptVersion is above the threshold named
		/// beside them; otherwise defaults are set.
		/// </summary>
		public override void ReadXml(
			XmlReader reader,
			Version scriptVersion,
			IFingerprintCatalog fingerprintCatalog,
			AttributeIdAndType[] attributeIds)
		{
			TypeConverter fontConverter = TypeDescriptor.GetConverter(typeof(Font));
			TypeConverter colorConverter = TypeDescriptor.GetConverter(typeof(Color));

			// read name and load into private member
			reader.ReadToDescendant("Name");
			string nameVersionString = reader.GetAttribute("v");
			// A missing v counts as 0. Only version 0 carries an Annotations element. Versions
			// below 2 carry the HiddenOccurrences list, and version 2 carries the packed VO
			// element. WriteXml always writes 1 or 2, so annotations are read only from recipes
			// without v. int.Parse throws on a malformed value.
			int nameVersion = nameVersionString != null ? int.Parse(nameVersionString, CultureInfo.InvariantCulture) : 0; // version 1 is expanded PMI types, version 2 is optimized fingerprints
			string isNew = reader.GetAttribute("isNew");
			if (isNew != null)
			{
				this.IsNew = bool.Parse(isNew);
			}

			// read the View Id.
			string idString = reader.GetAttribute("Id");
			if (idString != null)
			{
				this.viewId = new ViewId(idString);
			}
			else
			{
				this.viewId = ViewId.CreateNewId();
				// A missing Id gets a fresh one. Only script versions above the threshold also
				// print a warning.
				if (scriptVersion > new Version("3.1.0.4541"))
				{
					Console.Out.WriteLine("Warning:  recipe is missing the view id.");
				}
			}

			// EntityId is read only when there is an owner document, the same condition under
			// which WriteXml writes it.
			if (this.OwnerCadDoc != null)
			{
				// read the entity Id
				string entityIdString = reader.GetAttribute("EntityId");
				if (entityIdString != null)
				{
					this.ChangeId(int.Parse(entityIdString, CultureInfo.InvariantCulture));
				}
				else
				{
					Console.Out.WriteLine("Warning:  a view is missing the entity id. This may cause an ID conflict with another entity.");
				}
			}

			// read the show mode
			string showMode = reader.GetAttribute("IsShowMode");
			if (showMode != null)
			{
				this.isShowMode = bool.Parse(showMode);
			}
			else if (scriptVersion > new Version("3.2.0.5232"))
			{
				Console.Out.WriteLine("Warning:  recipe is missing the IsShowMode attribute.");
			}

			// read the ActionId
			string creatingIds = reader.GetAttribute("CreatingActionIds");
			if (creatingIds != null)
			{
				this.ParseActionIdsText(creatingIds);
			}
			else if (scriptVersion > new Version("3.2.0.5232"))
			{
				Console.Out.WriteLine("Warning:  recipe is missing the view action ids.");
			}

			string isDeleted = reader.GetAttribute("IsDeleted");
			if (isDeleted != null)
			{
				// Goes through the property setter, so a change notifies observers of the
				// OwnerComponent, if there is one.
				this.IsDeleted = bool.Parse(isDeleted);
			}
			else if (scriptVersion > new Version("4.1.0.9999"))
			{
				Console.Out.WriteLine("Warning:  recipe is missing the view isDeleted attribute.");
			}

			string isDefaultString = reader.GetAttribute("IsDefault");
			// The IsDefault attribute marks the layout WriteXml produces. In that layout hidden
			// entries are "O" elements and placements are "P" elements. Without it, IsDefault is a
			// sibling element and placements come from the legacy lists.
			bool isExactXmlFormat = isDefaultString != null;

			// read in the PartBodyCount
			string pbc = reader.GetAttribute("PartBodyCount");
			if (pbc != null)
			{
				this.PartBodyCount = int.Parse(pbc, CultureInfo.InvariantCulture);
			}

			// read in the GdtCount
			string gc = reader.GetAttribute("GdtCount");
			if (gc != null)
			{
				this.GdtCount = int.Parse(gc, CultureInfo.InvariantCulture);
			}

			// read in the SupplementalGeometryCount
			string sc = reader.GetAttribute("SupCount");
			if (sc != null)
			{
				this.SupplementalGeometryCount = int.Parse(sc, CultureInfo.InvariantCulture);
			}

			// get the vector positions of view clipping planes to the cameras upper right corner
			string x = reader.GetAttribute("ClipX");
			// -1 when absent. CameraFitToBbox treats a ClipX above zero as clipping enabled, so -1
			// means off.
			this.ClipX = x != null ? float.Parse(x, CultureInfo.InvariantCulture) : -1; // default value is -1

			string y = reader.GetAttribute("ClipY");
			this.ClipY = y != null ? float.Parse(y, CultureInfo.InvariantCulture) : -1; // default value is -1

			int cc = 0;
			string coc = reader.GetAttribute("coc");
			if (coc != null)
			{
				cc = int.Parse(coc, CultureInfo.InvariantCulture);
			}

			string selBBoxStr = reader.GetAttribute("SelBBox");
			if (selBBoxStr != null)
			{
				// Fills the existing box in place rather than replacing it.
				this.CapturedSelectionBoundingBox.FromString(selBBoxStr);
			}

			reader.GetAttribute("RenderMode");
			// render modes are no longer supported, so this is always shaded
			this.RenderMode = RenderMode.NormalShaded;

			// get the published name if present
			this.publishedName = reader.GetAttribute("PublishedName");

			// Every attribute of Name must be read before this call, because it consumes the
			// element and leaves the reader after it.
			this.Name = reader.ReadElementContentAsString();

			if (!isExactXmlFormat)
			{
				reader.ReadToNextSibling("IsDefault");
				isDefaultString = reader.ReadElementContentAsString();
			}
			// bool.Parse throws unless the text is True or False, ignoring case.
			this.IsDefault = bool.Parse(isDefaultString);

			// new parts to the recipe...
			if (scriptVersion > new Version("3.1.0.4541"))
			{
				reader.ReadToNextSibling("Projection");
				this.Projection = (EViewProjectionMode)Enum.Parse(typeof(EViewProjectionMode), reader.ReadElementContentAsString());
			}
			else
			{
				this.Projection = EViewProjectionMode.Perspective;
			}

			reader.ReadToNextSibling("Position");
			this.Position = new Point3d(reader.ReadElementContentAsString());

			reader.ReadToNextSibling("UpVector");
			this.UpVector = new Vector3d(reader.ReadElementContentAsString());

			reader.ReadToNextSibling("ViewDirection");
			this.ViewDirection = new Vector3d(reader.ReadElementContentAsString());

			reader.ReadToNextSibling("TargetDistance");
			this.TargetDistance = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);

			if (scriptVersion > new Version("3.1.0.4541"))
			{
				reader.ReadToNextSibling("WindowSize");
				this.WindowSize = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
			}
			else
			{
				// WindowSize was not recorded in old recipes. This was ok because it
				// was a value calculated at the time the View Op was run.  However,
				// we need to make sure that it now always gets written to the recipe.
				this.WindowSize = -1;
			}

			if (scriptVersion > new Version("3.2.0.5232"))
			{
				reader.ReadToNextSibling("FieldOfView");
				this.FieldOfView = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
			}
			else
			{
				// Default field of view for recipes at or below the threshold.
				this.FieldOfView = 0.83273715f;
			}

			if (nameVersion < 1)
			{
				this.ReadLegacyAnnotations(reader, fingerprintCatalog, fontConverter, colorConverter);
			}

			if (nameVersion >= 2)
			{
				reader.ReadToNextSibling("VO");
				if (!reader.IsEmptyElement)
				{
					// Worked example: "#12#7" splits into "", "12", "7". The loop starts at 1 to
					// skip the empty lead and puts the '#' back. Text that is present but empty
					// gives one empty string, so nothing is added. This reads back correctly only
					// if every string written into VO starts with '#' and holds no other '#'.
					string[] occurrenceNumberStrings = reader.ReadElementContentAsString().Split('#');
					for (int i = 1; i < occurrenceNumberStrings.Length; i++)
					{
						string occurrenceNumberString = occurrenceNumberStrings[i];

						ICoreFingerprint fp = fingerprintCatalog.GetFingerprint("#" + occurrenceNumberString);
						this.AddEntityToHideOrShow(fp);
					}
				}
			}
			else
			{
				// Added HiddenOccurrences
				reader.ReadToNextSibling("HiddenOccurrences");
				string hiddenOccType = isExactXmlFormat ? "O" : "HiddenOccurrence";
				// ReadToDescendant returns false for an empty list, so no entries are added.
				if (reader.ReadToDescendant(hiddenOccType))
				{
					do
					{
						ICoreFingerprint fp;
						fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString(hiddenOccType));
						this.AddEntityToHideOrShow(fp);
					}
					while (reader.ReadToNextSibling(hiddenOccType));
				}
			}

			if (scriptVersion > new Version("3.1.0.4541"))
			{
				if (!isExactXmlFormat)
				{
					this.ReadLegacyPlacementInfo(reader, fingerprintCatalog);
				}
				else
				{
					reader.ReadToNextSibling("Placement");
					if (reader.ReadToDescendant("P"))
					{
						do
						{
							// All four attributes are read before ReadElementString moves the
							// reader past the P element.
							var placementTransform = new Matrix4x4(reader.GetAttribute("T"));
							var coordSystemTransform = new Matrix4x4(reader.GetAttribute("C"));
							var placementTransformAnim = new Matrix4x4(reader.GetAttribute("TA"));
							var coordSystemTransformAnim = new Matrix4x4(reader.GetAttribute("CA"));

							ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString());

							// Add throws when the same fingerprint appears twice in the list.
							this.placement.Add(fp, new PlacementInfo(placementTransform, coordSystemTransform, placementTransformAnim, coordSystemTransformAnim));
						}
						while (reader.ReadToNextSibling("P"));
					}
				}

				// WriteXml always writes ColorOverrides but reads it only when coc recorded a
				// non-zero count. An unread element is passed over by the sibling search for
				// ClippingPlanes.
				if (cc > 0)
				{
					this.ReadColorOverrides(reader, fingerprintCatalog);
				}
			}

			if (scriptVersion > new Version("3.2.0.5232"))
			{
				reader.ReadToNextSibling("ClippingPlanes");
				if (reader.ReadToDescendant("ClippingPlane"))
				{
					do
					{
						var clippingPlane = new Plane3d();
						clippingPlane.FromString(reader.ReadElementString("ClippingPlane"));
						this.AddClippingPlane(clippingPlane);
					}
					while (reader.ReadToNextSibling("ClippingPlane"));
				}
			}
		}

		private void ReadLegacyAnnotations(XmlReader reader, IFingerprintCatalog fingerprintCatalog, TypeConverter fontConverter, TypeConverter colorConverter)
		{
			reader.ReadToNextSibling("Annotations");
			if (reader.ReadToDescendant("Annotation"))
			{
				do
				{
					var newAnnotation = new CadAnnotation(null);
					reader.ReadToDescendant("TargetOccurrenceFingerprint");
					newAnnotation.TargetOccurrenceFingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementString("TargetOccurrenceFingerprint"));

					reader.ReadToNextSibling("TargetOccurrenceCentroid");
					newAnnotation.TargetOccurrenceCentroid = new Point3d(reader.ReadElementContentAsString());

					reader.ReadToNextSibling("TargetFaceFingerprint");
					string targetFaceString = reader.ReadElementString("TargetFaceFingerprint");
					newAnnotation.TargetFaceFingerprint = !string.IsNullOrEmpty(targetFaceString) ? fingerprintCatalog.GetFingerprint(targetFaceString) : null;

					TextNote newTextNote = new TextNote();
					reader.ReadToNextSibling("Font");
					newTextNote.Font = (Font)fontConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

					reader.ReadToNextSibling("TextLocation");
					newTextNote.TextLocation = new Point3d(reader.ReadElementContentAsString());

					reader.ReadToNextSibling("HorizontalAlignment");
					newTextNote.HorizontalAlignment =
						(TextHorizontalAlignment)Enum.Parse(typeof(TextHorizontalAlignment), reader.ReadElementContentAsString());

					reader.ReadToNextSibling("VerticalAlignment");
					newTextNote.VerticalAlignment = (TextVerticalAlignment)Enum.Parse(typeof(TextVerticalAlignment), reader.ReadElementContentAsString());

					reader.ReadToNextSibling("LeaderLineEndLocation");
					newTextNote.LeaderLineEndLocation = new Point3d(reader.ReadElementContentAsString());

					reader.ReadToNextSibling("LeaderLineColor");
					newTextNote.LeaderLineColor = (Color)colorConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

					reader.ReadToNextSibling("Text");
					newTextNote.Text = reader.ReadElementContentAsString();

					reader.ReadToNextSibling("TextColor");
					newTextNote.TextColor = (Color)colorConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

					reader.ReadToNextSibling("TextBoxWidth");
					newTextNote.TextBoxWidth = reader.ReadElementContentAsInt();

					// we need to take the \n and convert it to \r\n for anything that was created in Selmevex
					newTextNote.Text = newTextNote.Text.Replace("\n", "\r\n");

					newAnnotation.TextNote = newTextNote;
					this.AddAnnotation(newAnnotation);
					reader.ReadEndElement();
				}
				while (reader.ReadToNextSibling("Annotation"));
			}
		}

		private void ReadColorOverrides(XmlReader reader, IFingerprintCatalog fingerprintCatalog)
		{
			reader.ReadToNextSibling("ColorOverrides");
			// ReadToDescendant returns false for an empty list, so no overrides are added.
			if (reader.ReadToDescendant("O"))
			{
				do
				{
					Color4f overrideColor = null;
					if (reader.MoveToAttribute("color"))
					{
						// The attribute is read as a list of numbers. Exactly three values make a
						// color; any other count stores the override with a null color.
						var arr = (double[])reader.ReadContentAs(typeof(double[]), null);
						if (arr.Length == 3)
						{
							overrideColor = new Color4f(arr[0], arr[1], arr[2]);
						}
					}

					ICoreFingerprint fp;
					fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString("O"));
					// Throws when the same fingerprint appears twice, because AddColorOverride
					// uses Add.
					this.AddColorOverride(fp, overrideColor);
				}
				while (reader.ReadToNextSibling("O"));
			}
		}

		// These are only present in early 3.1.0 versions of recipes.  They really combine what
		// is in the two different places (PlacmentInfo and ColorOverride).  In 4.0, we removed
		// the color override from placed occurrence - we just need to keep these so that we
		// can read early 3.1 versions of recipes.
		private void ReadLegacyPlacementInfo(XmlReader reader, IFingerprintCatalog fingerprintCatalog)
		{
			// The four legacy lists are read in this fixed order. Each list merges into one
			// PlacementInfo per fingerprint through LegacyPlacementInfo.
			reader.ReadToNextSibling("PlacedOccurrences");
			if (reader.ReadToDescendant("PlacedOccurrence"))
			{
				do
				{
					var occurrenceTransf = new Matrix4x4();
					occurrenceTransf.FromString(reader.GetAttribute("LT"));

					ICoreFingerprint fp;
					fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString("PlacedOccurrence"));
					this.LegacyPlacementInfo(fp).Placement = occurrenceTransf;
				}
				while (reader.ReadToNextSibling("PlacedOccurrence"));
			}

			reader.ReadToNextSibling("CoordinateSystems");
			if (reader.ReadToDescendant("CoordinateSystem"))
			{
				do
				{
					var coordSystemTransf = new Matrix4x4();
					coordSystemTransf.FromString(reader.GetAttribute("CS"));

					ICoreFingerprint fp;
					fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString("CoordinateSystem"));
					this.LegacyPlacementInfo(fp).CoordinateSystem = coordSystemTransf;
				}
				while (reader.ReadToNextSibling("CoordinateSystem"));
			}

			reader.ReadToNextSibling("PlacedOccurrencesAnim");
			if (reader.ReadToDescendant("PlacedOccurrenceAnim"))
			{
				do
				{
					var occurrenceTransfAnim = new Matrix4x4();
					occurrenceTransfAnim.FromString(reader.GetAttribute("LTA"));

					ICoreFingerprint fp;
					fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString("PlacedOccurrenceAnim"));
					this.LegacyPlacementInfo(fp).AnimationPlacement = occurrenceTransfAnim;
				}
				while (reader.ReadToNextSibling("PlacedOccurrenceAnim"));
			}

			reader.ReadToNextSibling("CoordinateSystemsAnim");
			if (reader.ReadToDescendant("CoordinateSystemAnim"))
			{
				do
				{
					var coordSystemTransfAnim = new Matrix4x4();
					coordSystemTransfAnim.FromString(reader.GetAttribute("CSA"));

					ICoreFingerprint fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString("CoordinateSystemAnim"));

					this.LegacyPlacementInfo(fp).AnimationCoordinateSystem = coordSystemTransfAnim;
				}
				while (reader.ReadToNextSibling("CoordinateSystemAnim"));
			}

			// In 4.0, we combined these into one dictionary with two transforms so fill it up now
			foreach (var kv in this.placement)
			{
				// Runs after all four lists, because one fingerprint may appear in only some of
				// them.
				kv.Value.FillInMissingInformation();
			}
		}

		/// <summary>
		/// This is used with legacy placement information before 4.0.  We read in the legacy data
		/// and then convert it internally into the new PlacementInfo combined data. The problem is that
		/// we read the data in separately so we just need to get or create the correct placement info.
		/// </summary>
		/// <param name="placedOccurrenceFingerprint">the ponter to a PlacementInfo.</param>
		private PlacementInfo LegacyPlacementInfo(ICoreFingerprint placedOccurrenceFingerprint)
		{
			PlacementInfo placementInfo;
			// TryGetValue leaves null on a miss, and that triggers the creation below.
			this.placement.TryGetValue(placedOccurrenceFingerprint, out placementInfo);
			if (placementInfo == null)
			{
				placementInfo = new PlacementInfo();
				this.placement.Add(placedOccurrenceFingerprint, placementInfo);
			}

			return placementInfo;
		}

		public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
			// If this NamedView is an ImportedView, then we need to remove it's parent (Embedded XML) Fingerprint. 
			bool isImportedView = this.OwnerComponent != null;

			// In a fingerprint-only pass only catalog registration matters. Name, the camera
			// elements and ClippingPlanes are skipped, and Placement and ColorOverrides are
			// written without their attributes.
			if (!fingerprintCatalog.IsFingerprintOnlyPass)
			{
				bool isOptimized = fingerprintCatalog is WriteOptimizedFingerprintCatalog;
				writer.WriteStartElement("Name");
				// On reading, v of 2 selects the packed VO element; anything lower selects the
				// HiddenOccurrences list.
				writer.WriteAttributeString("v", isOptimized ? "2" : "1"); // version number
				writer.WriteAttributeString("isNew", this.IsNew.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Id", this.ViewId.ToString()); // A new view Id.
				if (this.OwnerCadDoc != null)
				{
					writer.WriteAttributeString("EntityId", this.Id.ToString(CultureInfo.InvariantCulture));
				}

				// for saving the show vs hide
				writer.WriteAttributeString("IsShowMode", this.isShowMode.ToString(CultureInfo.InvariantCulture));

				// for saving the action Ids
				writer.WriteAttributeString("CreatingActionIds", this.GenerateActionIdText());

				// is this view deleted? it is used for being able to revert an undo
				writer.WriteAttributeString("IsDeleted", this.IsDeleted.ToString(CultureInfo.InvariantCulture));

				writer.WriteAttributeString("IsDefault", this.IsDefault.ToString(CultureInfo.InvariantCulture));

				// for saving the part body count and gdt count
				writer.WriteAttributeString("PartBodyCount", this.PartBodyCount.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("GdtCount", this.GdtCount.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("SupCount", this.SupplementalGeometryCount.ToString(CultureInfo.InvariantCulture));

				// for saving the clipping plane positions
				writer.WriteAttributeString("ClipX", this.ClipX.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("ClipY", this.ClipY.ToString(CultureInfo.InvariantCulture));

				// for saving the count of color overrides
				writer.WriteAttributeString("coc", this.ColorOverrideCount.ToString(CultureInfo.InvariantCulture));

				// for saving selected bounding box
				string selBBoxStr = this.CapturedSelectionBoundingBox.ToString(6);
				writer.WriteAttributeString("SelBBox", selBBoxStr);

				// Always NormalShaded, whatever the field holds; ReadXml ignores this attribute.
				writer.WriteAttributeString("RenderMode", RenderMode.NormalShaded.ToString());

				if (this.publishedName != null)
				{
					writer.WriteAttributeString("PublishedName", this.publishedName);
				}
				writer.WriteString(this.Name);
				writer.WriteEndElement();

				// Save the projection mode, UpVector and ViewDirection
				writer.WriteElementString("Projection", this.Projection.ToString());
				writer.WriteElementString("Position", this.Position.ToString());
				writer.WriteElementString("UpVector", this.UpVector.ToString());
				writer.WriteElementString("ViewDirection", this.ViewDirection.ToString());

				// Save the targetDistance and windowSize
				writer.WriteElementString("TargetDistance", this.TargetDistance.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("WindowSize", this.WindowSize.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("FieldOfView", this.FieldOfView.ToString(CultureInfo.InvariantCulture));

				if (isOptimized)
				{
					writer.WriteStartElement("VO");
					// Catalog strings are written back to back with no separator; ReadXml splits
					// them on '#'.
					foreach (ICoreFingerprint fp in this.EntitiesToHideOrShow.Where(fp => !isImportedView || !fp.IsBalloon))
					{
						writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(fp));
					}

					writer.WriteEndElement();
				}
				else
				{
					writer.WriteStartElement("HiddenOccurrences");
					foreach (ICoreFingerprint fp in this.EntitiesToHideOrShow.Where(fp => !isImportedView || !fp.IsBalloon))
					{
						writer.WriteElementString("O", fingerprintCatalog.AddToOrUpdateCatalog(fp));
					}

					writer.WriteEndElement();
				}
			}
			else
			{
				// Registers every hide/show fingerprint, balloons included, whether or not the
				// view is imported.
				foreach (ICoreFingerprint fp in this.EntitiesToHideOrShow)
				{
					fingerprintCatalog.AddToOrUpdateCatalog(fp);
				}
			}

			writer.WriteStartElement("Placement");
			foreach (KeyValuePair<ICoreFingerprint, PlacementInfo> kv in this.Placement.Where(kv => !isImportedView || !kv.Key.IsBalloon))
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

			// Save color overrides
			writer.WriteStartElement("ColorOverrides");
			foreach (KeyValuePair<ICoreFingerprint, Color4f> kv in this.ColorOverride)
			{
				writer.WriteStartElement("O");
				if (!fingerprintCatalog.IsFingerprintOnlyPass && kv.Value != null)
				{
					writer.WriteAttributeString("color", kv.Value.ToString());
				}

				writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(kv.Key));
				writer.WriteEndElement();
			}

			writer.WriteEndElement();

			if (!fingerprintCatalog.IsFingerprintOnlyPass)
			{
				// Save the clipping planes
				writer.WriteStartElement("ClippingPlanes");
				foreach (var plane in this.ClippingPlanes)
				{
					writer.WriteStartElement("ClippingPlane");
					writer.WriteString(plane.ToString());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.ViewType;

		private string GenerateActionIdText()
		{
			// Writes a single id, which ParseActionIdsText reads back as the first entry.
			return this.ActionId.ToString(CultureInfo.InvariantCulture);
		}

		private void ParseActionIdsText(string actionIdsText)
		{
			// Only the first comma-separated id is used: "12,15" gives 12, and text with no ids
			// gives -1. int.Parse here uses the current culture and throws on non-numeric text.
			var actionIdStrings = actionIdsText.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

			this.ActionId = actionIdStrings.Length > 0 ? int.Parse(actionIdStrings[0]) : -1;
		}

		#region INamedView Members

		public bool Equals(INamedView other)
		{
			    return other != null && this.ViewId.Equals(other.ViewId);
		}

		public void ClearAnnotations()
		{
			this.annotations.Clear();
			this.UpdateCount++;
		}

		public void AddEntityToHide(ICoreFingerprint fp)
		{
			// A view holds either hidden or shown entities, never both. Adding the wrong kind
			// throws rather than mixing the set.
			if (this.isShowMode)
			{
				throw new InvalidOperationException(
					string.Format(CultureInfo.InvariantCulture, "View {0} is a 'show' view therefore you cannot AddEntityToHide.",
						this.PublishedName));
			}

			this.AddEntityToHideOrShow(fp);
		}

		public void AddEntityToShow(ICoreFingerprint fp)
		{
			if (!this.isShowMode)
			{
				throw new InvalidOperationException(
					string.Format(CultureInfo.InvariantCulture, "View {0} is a 'hide' view therefore you cannot AddEntityToShow.",
						this.PublishedName));
			}

			this.AddEntityToHideOrShow(fp);
		}

		private void AddEntityToHideOrShow(ICoreFingerprint fp)
		{
			// The value is always true, so the dictionary works as a set. Adding a fingerprint
			// that is already present changes nothing but still bumps both counters.
			this.entitiesToHideOrShow[fp] = true;
			this.VisibilityUpdateCount++;
			this.UpdateCount++;
		}

		public bool RemoveEntityToHideOrShow(ICoreFingerprint fp)
		{
			// Both counters are bumped even when the fingerprint was not present.
			this.VisibilityUpdateCount++;
			this.UpdateCount++;
			return this.entitiesToHideOrShow.Remove(fp);
		}

		public int EntitiesToHideOrShowCount { get { return this.entitiesToHideOrShow.Count; } }

		/// <summary>
		/// Gets an enumerable of all the entities in the view that are hidden,
		/// or, if this is a 'show mode' view, all the enities that are shown.
		/// </summary>
		public IEnumerable<ICoreFingerprint> EntitiesToHideOrShow { get { return this.entitiesToHideOrShow.Keys; } }

		public bool IsShowMode
		{
			get
			{
				return this.isShowMode;
			}
			set
			{
				this.isShowMode = value;
				this.UpdateCount++;
			}
		}

		public void ClearEntitiesToHideOrShow()
		{
			this.entitiesToHideOrShow.Clear();
			this.VisibilityUpdateCount++;
			this.UpdateCount++;
		}

		/// <summary>
		/// Gets an enumerable of all the entities in the view that have placed occurrences.
		/// </summary>
		public IEnumerable<KeyValuePair<ICoreFingerprint, PlacementInfo>> Placement { get { return this.placement; } }

		public PlacementInfo GetPlacement(ICoreFingerprint fp)
		{
			PlacementInfo v;
			this.placement.TryGetValue(fp, out v);
			return v;
		}
		public int PlacementCount { get { return this.placement.Count; } }

		public bool IsEntityInHideShowCollection(ICoreFingerprint fp)
		{
			return this.entitiesToHideOrShow.ContainsKey(fp);
		}

		#region Override Color Members

		/// <summary>
		/// Gets an enumerable of all entities in the view that have overridden their colors
		/// </summary>
		public IEnumerable<KeyValuePair<ICoreFingerprint, Color4f>> ColorOverride { get { return this.colorOverride; } }

		/// <summary>
		/// Acquires the overridden color that the entity is to be drawn as, null if the entity does not have this property
		/// </summary>
		/// <param name="fp">Fingerprint of an overridden color request</param>
		/// <returns>The entry for the provided fingerprint's overridden color, null if the entity does not have one</returns>
		public Color4f GetColorOverride(ICoreFingerprint fp)
		{
			Color4f c;
			this.colorOverride.TryGetValue(fp, out c);
			return c;
		}

		/// <summary>
		/// Acquire the total number of entities that have overridden colors attached to this view
		/// </summary>
		public int ColorOverrideCount { get { return this.colorOverride.Count; } }

		/// <summary>
		/// Add an overridden color to a particular entity belonging to a view
		/// </summary>
		/// <param name="fp">Fingerprint of on overridden color request</param>
		/// <param name="color">Overridden color</param>
		public void AddColorOverride(ICoreFingerprint fp, Color4f color)
		{
			// Add throws ArgumentException when the fingerprint already has an override;
			// ReplaceColorOverrideFingerprint moves an override instead. A null color is accepted.
			this.colorOverride.Add(fp, color);
			this.UpdateCount++;
		}

		/// <summary>
		/// Remove all overridden colors, used mostly when blowing away or preparing for a refresh after invalid entries are removed
		/// </summary>
		public void ClearColorOverrides()
		{
			this.colorOverride.Clear();
			this.UpdateCount++;
		}

		/// <summary>
		/// Remove the overridden color of a particular entity in the view, used more for refreshing a list of valid ovr'd colors if it exceeds length
		/// </summary>
		/// <param name="fingerprint">Fingerprint of an overridden color request</param>
		/// <returns></returns>
		public bool RemoveColorOverride(ICoreFingerprint fingerprint)
		{
			this.UpdateCount++;
			return this.colorOverride.Remove(fingerprint);
		}

		#endregion

		public void TransformView(Matrix4x4 transform)
		{
			this.Transform(transform);

			// Planes change in place. ClippingPlanes is a read-only wrapper over the list, but its
			// Plane3d objects can be changed.
			foreach (var plane in this.ClippingPlanes)
			{
				plane.PointOnPlane = transform.Transform(plane.PointOnPlane);
				plane.NormalVector = transform.Transform(plane.NormalVector);
			}
		}

		#endregion

		#region INamedView Members
		/// <summary>
		/// Return a new view with the same name, camera, visiblity and color overrides (Views are considered equivalant if they have
		/// the same camera settings even if the id's are different).
		/// </summary>
		/// <returns></returns>
		public INamedView DeepCopy(ICadDocument newOwnerDocument)
		{
			return this.DeepCopyView(newOwnerDocument, this.OwnerComponent);
		}

		/// <summary>
		/// The copy keeps this view's ViewId, so it compares equal to this view and has the same
		/// hash code. Call GenerateNewId on it when both must be told apart in a set. Annotations,
		/// placements and clipping planes are copied. Color override values, section cap geometry
		/// and the captured selection box are assigned as they are.
		/// </summary>
		private INamedView DeepCopyView(ICadDocument newOwnerDocument, ICadDagComponent newOwnerComponent)
		{
			var result = new NamedView(this.viewId, this.Name, this.renderMode, this.ActionId, this.isShowMode, newOwnerDocument, newOwnerComponent);
			result.CopySettingsFrom(this);
			result.RenderMode = this.RenderMode;
			result.IsDefault = this.IsDefault;
			// The setter walks the owner component's occurrences on a change, when there is an
			// owner component.
			result.IsDeleted = this.IsDeleted;
			// Reading through the property picks up the fallback name as well. The copy therefore
			// always has an explicit published name, and WriteXml writes it.
			result.PublishedName = this.PublishedName;
			result.PartBodyCount = this.PartBodyCount;
			result.GdtCount = this.GdtCount;
			result.SupplementalGeometryCount = this.SupplementalGeometryCount;
			result.CapturedSelectionBoundingBox = this.CapturedSelectionBoundingBox;

			foreach (var fp in this.EntitiesToHideOrShow)
			{
				result.AddEntityToHideOrShow(fp);
			}

			foreach (var annotation in this.Annotations)
			{
				result.AddAnnotation(annotation.DeepCopy());
			}

			foreach (var kv in this.Placement)
			{
				result.AddPlacement(kv.Key, kv.Value.DeepCopy());
			}

			foreach (var clippingPlane in this.ClippingPlanes)
			{
				result.AddClippingPlane(new Plane3d(clippingPlane));
			}

			foreach (var kv in this.colorOverride)
			{
				result.AddColorOverride(kv.Key, kv.Value);
			}

			foreach (var capGeometry in this.SectionCapGeometry)
			{
				result.AddSectionCapGeometry(capGeometry);
			}

			// Every Add above bumped the copy's counter; this sets it back to the source's value.
			// VisibilityUpdateCount is not carried over.
			result.UpdateCount = this.UpdateCount;

			return result;
		}

		public INamedView DeepCopyAndPreserveId(ICadDocument newOwnerDocument)
		{
			// The copy is constructed as a new entity; ChangeId then gives it this view's entity
			// Id.
			var result = (NamedView)this.DeepCopy(newOwnerDocument);
			result.ChangeId(this.Id);
			return result;
		}

		public INamedView DeepCopy(ICadDagComponent newOwnerComponent)
		{
			return this.DeepCopyView(this.OwnerCadDoc, newOwnerComponent);
		}

		public INamedView DeepCopy(ICadDocument newOwnerDocument, ICadDagComponent newOwnerComponent)
		{
			return this.DeepCopyView(newOwnerDocument, newOwnerComponent);
		}

		/// <summary>
		/// Gets a copy of this view with the coordinate systems and the camera updated to
		/// reflect the new owner occurrence as the root of the tree to which these named
		/// views are to be applied.
		/// </summary>
		/// <param name="ownerOccurrence"></param>
		/// <param name="product"></param>
		public INamedView TransformWithRespectToOwnerOccurrence(ICadComponentOccurrence ownerOccurrence, ICadProduct product)
		{
			// Both early exits return this view itself, not a copy, so a caller must not change
			// the result as if it were its own.
			if (ownerOccurrence == null)
			{
				return this;
			}

			// we don't need to do anything if the occurrence immediately below the root
			if (ownerOccurrence.GetDepth() <= 1)
			{
				return this;
			}

			// The copy keeps the entity Id. Its hide/show and placement sets are then rebuilt from
			// this view's entries, not from the copy's.
			var copy = (NamedView)this.DeepCopyAndPreserveId(this.OwnerCadDoc);

			OccurrenceFingerprint ownerOccurrenceFp = (OccurrenceFingerprint)ownerOccurrence.Fingerprint;

			// Holds each converted hide/show fingerprint, so an entity that is both hidden and
			// placed is re-rooted only once. Entries whose conversion returns null are left out of
			// the copy.
			var entitiesToUpdate = new Dictionary<ICoreFingerprint, ICoreFingerprint>(this.EntitiesToHideOrShowCount);

			copy.ClearEntitiesToHideOrShow();
			foreach (ICoreFingerprint fp in this.EntitiesToHideOrShow)
			{
				ICoreFingerprint newFp = ChangeFingerprintOwner(fp, ownerOccurrenceFp, product);
				if (newFp != null)
				{
					entitiesToUpdate[fp] = newFp;
					copy.AddEntityToHideOrShow(newFp);
				}
			}

			copy.ClearPlacedOccurrencesAndCoordinateSystems();
			foreach (var kv in this.Placement)
			{
				ICoreFingerprint newFp;
				entitiesToUpdate.TryGetValue(kv.Key, out newFp);
				if (newFp == null)
				{
					newFp = ChangeFingerprintOwner(kv.Key, ownerOccurrenceFp, product);
				}

				if (newFp != null)
				{
					// The PlacementInfo objects of this view go into the copy as they are, so
					// after this call both views share them.
					copy.AddPlacement(newFp, kv.Value);
				}
			}

			// now, after we have updated the fingerprints remove the root transform from the view to compensate for the change in root
			Matrix4x4 fullResolvedOwnerTransform = ownerOccurrence.GetFullyResolvedTransform();
			copy.Transform(fullResolvedOwnerTransform);
			foreach (var clippingPlane in copy.ClippingPlanes)
			{
				clippingPlane.PointOnPlane = fullResolvedOwnerTransform.Transform(clippingPlane.PointOnPlane);
				clippingPlane.NormalVector = fullResolvedOwnerTransform.Transform(clippingPlane.NormalVector);
			}

			return copy;
		}

		/// <summary>
		/// Applies the given transform to the camera of this view.
		/// </summary>
		/// <param name="transform"></param>
		public void Transform(Matrix4x4 transform)
		{
			// If anything is added to this list, please update EqualsIgnoreCameraAndPlacement to check for the matching change.
			this.UpdateCount++;
			this.cameraSettings.Transform(transform);
		}

		/// <summary>
		/// Maps one fingerprint into the new owner's tree. Occurrence fingerprints get a re-rooted
		/// path. GD&amp;T and supplemental geometry fingerprints keep their own part and re-root
		/// only the parent occurrence. Entity-id and body fingerprints pass through unchanged. Any
		/// other kind throws.
		/// </summary>
		private static ICoreFingerprint ChangeFingerprintOwner(ICoreFingerprint originalFingerprint, OccurrenceFingerprint newOwnerFingerprint, ICadProduct product)
		{
			if (originalFingerprint is OccurrenceFingerprint fp)
			{
				return CreateOccurrenceFingerprintWithNewOwner(fp, newOwnerFingerprint, product);
			}

			if (originalFingerprint is GdtOccurrenceFingerprint gfp)
			{
				return new GdtOccurrenceFingerprint(CreateOccurrenceFingerprintWithNewOwner(gfp.ParentOccurrenceFingerprint, newOwnerFingerprint, product), gfp.GdtFingerprint);
			}

			if (originalFingerprint is SupplementalGeometryOccurrenceFingerprint supFp)
			{
				return new SupplementalGeometryOccurrenceFingerprint(CreateOccurrenceFingerprintWithNewOwner(supFp.ParentOccurrenceFingerprint, newOwnerFingerprint, product), supFp.SupplementalGeometryFingerprint);
			}

			if (originalFingerprint is EntityIdFingerprint efp)
			{
				return efp;
			}

			if (originalFingerprint is BodyOccurrenceCaxFingerprint bodyFp)
			{
				return bodyFp;
			}

			throw new Exception("Unsupported type of fingerprint in view!");
		}

		/// <summary>
		/// Builds the path of the same occurrence as seen from a tree rooted at the new owner.
		/// Returns null in two cases: no entry of the original path resolves to the same component
		/// entity as the owner path's last entry, or the combined path names no occurrence in the
		/// product.
		/// </summary>
		private static OccurrenceFingerprint CreateOccurrenceFingerprintWithNewOwner(OccurrenceFingerprint originalFingerprint, OccurrenceFingerprint newOwnerFingerprint,
			ICadProduct product)
		{
			IList<InstanceFingerprint> path = originalFingerprint.Path;
			IList<InstanceFingerprint> newOwnerPath = newOwnerFingerprint.Path;

			List<InstanceFingerprint> combinedPath = new List<InstanceFingerprint>();

			int originalIndex = path.Count - 1;
			int ownerIndex = newOwnerPath.Count - 1;

			// Now start at the end of the path (for original and new owner).  Start by searching for a
			// match in the path ids. e.g. -
			// Path1 = [100,101, 102] NewOwnerPath = [125, 126, 102]. This will give us
			// path index = 0 and owner index = 2 so we would start putting path into the combined path at index 0 (102)
			// but we couldn't put if 101 or 100 because it's not part of the new owner path.
			// Path1 = [100,101, 102] NewOwnerPath = [125, 126, 127]. This will give us
			// path index = -1 and owner index = 2 so we will return null because none of path is part of the new Owner Path.
			ICadEntity rootOfNewOwnerPath = product.FindEntityByFingerprint(newOwnerPath[newOwnerPath.Count - 1].ComponentFingerprint);
			// Worked example: the path is [A,B,C,D] and the owner path is [X,Y], where C's
			// component resolves to the same entity as Y's. This loop prepends D and stops at C
			// with originalIndex 2, leaving combinedPath [D].
			for (; originalIndex >= 0; originalIndex--)
			{
				var originalEntry = path[originalIndex];
				if (product.FindEntityByFingerprint(originalEntry.ComponentFingerprint) == rootOfNewOwnerPath)
				{
					break;
				}

				combinedPath.Insert(0, originalEntry);
			}

			if (originalIndex < 0)
			{
				return null;
			}

			// Now go backwards from the beginning of both paths to get the top parts of the paths the same (Matching T's) e.g. -
			// Path1 = [100, 101, 102] NewOwnerPath = [123, 126, 102], FullBase = /2.33/2.28(125)/0.115(100).  We start
			// by putting 100 then 101 in the combined path because 123 + xxx doesn't match 100 and stop when 126 doesn't match 101
			// Path1 = [100, 101, 102] NewOwnerPath = [123, 124, 102], FullBase = /0.340/0.102(123).  We start
			// by putting 123 only into the combined path and stop when 126 doesn't match 124.
			for (; ownerIndex >= 0; ownerIndex--)
			{
				InstanceFingerprint originalEntry = originalIndex < 0 ? null : path[originalIndex];
				InstanceFingerprint newEntry = newOwnerPath[ownerIndex];

				ICadInstance originalInstance = originalEntry == null ? null : product.FindInstanceByFingerprint(originalEntry);
				ICadInstance newInstance = product.FindInstanceByFingerprint(newEntry);

				if (originalInstance != newInstance)
				{
					break;
				}

				combinedPath.Insert(0, originalEntry);
				originalIndex--;
			}

			// This takes care of the case where newOwnerPath[0] is not the O.
			// Path1 = [100, 101, 102] NewOwnerPath = [123], FullBase = /0.340.(123). we stop after 126 doesn't match T.
			// Path1 = [100, 101, 102] NewOwnerPath = [], FullBase is /0.(333). we stop after 123 doesn't match T.
			for (; ownerIndex >= 0; ownerIndex--)
			{
				InstanceFingerprint newEntry = newOwnerPath[ownerIndex];
				combinedPath.Insert(0, newEntry);
			}

			// A path that matches no occurrence yields null through the null-conditional. A found
			// occurrence must carry an OccurrenceFingerprint, or the cast throws.
			return (OccurrenceFingerprint)product.FindOccurrenceByPath(combinedPath, out _)?.Fingerprint;
		}

		public void ReplaceCollapsedFingerprint(ICoreFingerprint searchFp, ICoreFingerprint replaceFp)
		{
			this.VisibilityUpdateCount++;
			this.UpdateCount++;

			// searchFp may be in either collection or in neither; absent entries are skipped
			// without error.
			if (this.entitiesToHideOrShow.ContainsKey(searchFp))
			{
				this.RemoveEntityToHideOrShow(searchFp);
				this.AddEntityToHideOrShow(replaceFp);
			}

			if (this.placement.ContainsKey(searchFp))
			{
				PlacementInfo placementInfo = this.placement[searchFp];
				this.placement.Remove(searchFp);
				// Throws when replaceFp already has a placement of its own.
				this.placement.Add(replaceFp, placementInfo);
			}
		}

		public void FixFingerprintEntityIds(ICadProduct product)
		{
			this.VisibilityUpdateCount++;
			this.UpdateCount++;

			HashcodeSafeFixup(this.entitiesToHideOrShow, fp => fp.FixFingerprintEntityIds(product));
			HashcodeSafeFixup(this.placement, fp => fp.FixFingerprintEntityIds(product));
		}

		public void AddMissingFingerprintInformation(ICadProduct product)
		{
			this.VisibilityUpdateCount++;
			this.UpdateCount++;

			HashcodeSafeFixup(this.entitiesToHideOrShow, fp => fp.AddMissingFingerprintInformation(product));
			HashcodeSafeFixup(this.placement, fp => fp.AddMissingFingerprintInformation(product));
		}

		/// <summary>
		/// Rewrites every key through the action and keeps its value. Each entry is removed before
		/// the action runs, so the removal hashes the key as it was inserted. If the action changes
		/// the fingerprint's hash, a later removal would no longer find it. The snapshot list lets
		/// the dictionary change while the loop runs.
		/// </summary>
		private static void HashcodeSafeFixup<TValue>(IDictionary<ICoreFingerprint, TValue> dictionary, Func<CoreFingerprint, ICoreFingerprint> action)
		{
			foreach (var kv in new List<KeyValuePair<ICoreFingerprint, TValue>>(dictionary))
			{
				// A failed removal means the key no longer hashes to where it was stored. This
				// throws with the earlier entries already rewritten.
				if (!dictionary.Remove(kv.Key))
				{
					throw new ApplicationException("unable to remove fingerprint from dictionary");
				}
				// Uses the indexer rather than Add. If two keys map to the same new fingerprint,
				// the later value wins and the count drops instead of throwing. Every key must be
				// a CoreFingerprint, or the cast throws.
				dictionary[action((CoreFingerprint)kv.Key)] = kv.Value;
			}
		}

		#endregion

		#region IEquatable<ICameraSettings> Members

		public bool Equals(ICameraSettings other)
		{
			return this.cameraSettings.Equals(other);
		}


		#endregion

		public override bool Equals(object obj)
		{
			return this.Equals(obj as INamedView);
		}

		public override int GetHashCode()
		{
			// Equality and hashing rest on ViewId alone. GenerateNewId and ReadXml replace it, so
			// a view must not be changed that way while it is a key in a hashed collection.
			return this.viewId.GetHashCode();
		}

		public bool RemovePlacedOccurrenceAndCoordinateSystem(ICoreFingerprint fingerPrint)
		{
			this.UpdateCount++;
			return this.placement.Remove(fingerPrint);
		}

		public void ClearPlacedOccurrencesAndCoordinateSystems()
		{
			this.UpdateCount++;
			this.placement.Clear();
		}

		public void AddPlacement(ICoreFingerprint fp, PlacementInfo placementInfo)
		{
			this.UpdateCount++;
			// Add throws when the fingerprint already has a placement.
			this.placement.Add(fp, placementInfo);
		}

		/// <summary>
		/// Determines if this view is equivalent to the provided view, ignoring differences in position
		/// and camera orientation, but not ignoring changes in which entities are visible in the view.
		/// </summary>
		/// <param name="otherView">Another view to do a shallow compare against</param>
		/// <param name="product">A product with dictionaries to call with FindEntityByFingerprint()</param>
		/// <returns>True if the views are equivalent, sans camera</returns>
		public bool EqualsIgnoreCameraAndPlacement(INamedView otherView, ICadProduct product)
		{
			// Only NamedView instances compare; any other INamedView gives false. Color overrides,
			// placements, camera and render mode are not compared.
			var other = otherView as NamedView;
			if (other == null)
			{
				return false;
			}

			// This is quick checks.
			if (this.EntitiesToHideOrShowCount != other.EntitiesToHideOrShowCount)
			{
				return false;
			}
			if (this.AnnotationCount != other.AnnotationCount)
			{
				return false;
			}

			if (!this.CompareEntitiesToHideOrShow(other, product))
			{
				return false;
			}
			if (!this.CompareClippingPlanes(other))
			{
				return false;
			}

			// We don't care about the camera or the placement.  If we add anything to the camera, we need
			// to remove it here. (Any calls to public UpdateCount++ should be marked.)

			return true;
		}

		private bool CompareClippingPlanes(NamedView other)
		{
			if (this.ClippingPlaneCount != other.ClippingPlaneCount)
			{
				return false;
			}

			// Planes must have the same PointOnPlane and same NormalVector.  We did a quick check above
			// so everything in this list already exists in this view.
			return this.ClippingPlanes.All(clippingPlane => other.ClippingPlanes.Contains(clippingPlane));
		}

		/// <summary>
		/// Returns true if this view contains the same hidden entities as another view.
		/// See comment above for EqualsIgnoreCameraAndPlacement.  This method ignores camera
		/// and placement transforms.
		/// </summary>
		/// <param name="other"></param>
		/// <param name="product"></param>
		/// <returns></returns>
		private bool CompareEntitiesToHideOrShow(NamedView other, IHideableEntityProvider product)
		{
			// This comparison is one-off from the base class which has the second view
			// in a list. This means the base class above checks for missing entries backwards from this one.
			if (this.EntitiesToHideOrShowCount != other.EntitiesToHideOrShowCount)
			{
				return false;
			}

			// If entity is occurrence, GetTargetUniqueKey returns occurrence Id string. Otherwise it returns Owner Occurrence Id + '>' + Entity.Id)
			// The goal of this step is to get from the fingerprint dictionary to an entity dictionary (which can then compare by id).
			Dictionary<ICadEntity, bool> entityDictionary = new Dictionary<ICadEntity, bool>();
			Dictionary<ICadEntity, bool> otherEntityDictionary = new Dictionary<ICadEntity, bool>();
			// Fingerprints that do not resolve in the product are dropped, and several that
			// resolve to one entity collapse into one key. The resolved counts are therefore
			// compared again below.
			ConvertToHideableEntityDictionary(this.entitiesToHideOrShow, product, entityDictionary);
			ConvertToHideableEntityDictionary(other.entitiesToHideOrShow, product, otherEntityDictionary);

			if (entityDictionary.Count != otherEntityDictionary.Count)
			{
				// count is a comparison between dictionaries of holidable entities
				return false;
			}

			// With equal counts, one-way containment means the two entity sets are equal.
			bool result = entityDictionary.All(placedPair => otherEntityDictionary.ContainsKey(placedPair.Key));
			return result;
		}

		private static void ConvertToHideableEntityDictionary(Dictionary<ICoreFingerprint, bool> dictionary, IHideableEntityProvider product,
			IDictionary<ICadEntity, bool> entityDictionary)
		{
			foreach (var kv in dictionary)
			{
				ICadEntity entity = product.FindHideableEntityByFingerprint(kv.Key);
				if (entity != null)
				{
					entityDictionary[entity] = kv.Value;
				}
			}
		}

		/// <summary>
		/// Bumped only by changes to the hide/show set and by fingerprint rewrites. UpdateCount is
		/// bumped by nearly every change.
		/// </summary>
		public int VisibilityUpdateCount { get; private set; }
		public int UpdateCount { get; private set; }

		/// <summary>
		/// This will fix legacy 4.0 .cax files to make sure that we correctly handle changes in the PMI fingerprints.
		/// </summary>
		/// <param name="product">Data used to find the new fingerprints</param>
		public void InvertPmiHideShowStates(ICadProduct product)
		{
			// The counters are bumped once for the whole rewrite. The direct dictionary writes
			// below do not bump them.
			this.VisibilityUpdateCount++;
			this.UpdateCount++;

			// Keeps one fingerprint per resolved entity, the first met in enumeration order.
			// Unresolved fingerprints are dropped.
			Dictionary<ICadEntity, ICoreFingerprint> entities = new Dictionary<ICadEntity, ICoreFingerprint>();
			foreach (var kv in this.entitiesToHideOrShow)
			{
				ICadEntity entity = product.FindHideableEntityByFingerprint(kv.Key);
				if (entity != null && !entities.ContainsKey(entity))
				{
					entities[entity] = kv.Key;
				}
			}

			this.entitiesToHideOrShow.Clear();

			foreach (var kv in entities)
			{
				// GdtBackface entities are left out of the rebuilt set.
				if (kv.Key.TypeOfEntity != EntityType.GdtBackface)
				{
					this.entitiesToHideOrShow[kv.Value] = true;
				}
			}

			// We need to make sure that the recipe always contains the PMI for the part bodies...
			foreach (ICadComponentOccurrence componentOccurrence in product.OccurrencesNotDeleted)
			{
				// Every non-deleted GD&T node of a non-deleted occurrence that did not resolve
				// from the old set is added. After this, the set covers all such GD&T nodes.
				foreach (ICadGdtOccurrence gdt in componentOccurrence.GdtNodes)
				{
					if (!gdt.IsDeleted && !entities.ContainsKey(gdt))
					{
						this.entitiesToHideOrShow[((IFingerprintable)gdt).Fingerprint] = true;
					}
				}
			}
		}

		#region Camera Settings

		/// <summary>
		/// Gets or sets the projection mode.
		/// </summary>
		public EViewProjectionMode Projection
		{
			get
			{
				return this.cameraSettings.Projection;
			}
			set
			{
				this.cameraSettings.Projection = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the camera position point.
		/// </summary>
		public Point3d Position
		{
			get
			{
				return this.cameraSettings.Position;
			}
			set
			{
				this.cameraSettings.Position = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the camera's up vector.
		/// </summary>
		public Vector3d UpVector
		{
			get
			{
				return this.cameraSettings.UpVector;
			}
			set
			{
				this.cameraSettings.UpVector = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the camera's view direction vector.
		/// </summary>
		public Vector3d ViewDirection
		{
			get
			{
				return this.cameraSettings.ViewDirection;
			}
			set
			{
				this.cameraSettings.ViewDirection = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the target distance (distance from position to look-at point).
		/// </summary>
		public float TargetDistance
		{
			get
			{
				return this.cameraSettings.TargetDistance;
			}
			set
			{
				this.cameraSettings.TargetDistance = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the window size (distance from look-at point to camera's viewing boundary).
		/// </summary>
		public float WindowSize
		{
			get
			{
				return this.cameraSettings.WindowSize;
			}
			set
			{
				this.cameraSettings.WindowSize = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the field of view.
		/// </summary>
		public float FieldOfView
		{
			get
			{
				return this.cameraSettings.FieldOfView;
			}
			set
			{
				this.cameraSettings.FieldOfView = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the x position of the clipping boundary vector.
		/// </summary>
		public float ClipX
		{
			get
			{
				return this.cameraSettings.ClipX;
			}
			set
			{
				this.cameraSettings.ClipX = value;
				this.UpdateCount++;
			}
		}

		/// <summary>
		/// Gets or sets the y position of the clipping boundary vector.
		/// </summary>
		public float ClipY
		{
			get
			{
				return this.cameraSettings.ClipY;
			}
			set
			{
				this.cameraSettings.ClipY = value;
				this.UpdateCount++;
			}
		}

		#endregion

		#region Other

		/// <summary>
		/// Gets an interface to methods and properties of the agent this view object expects to be owned by, if one owns it.
		/// </summary>
		public ICadDagComponent OwnerComponent { get { return this.ownerComponent; } }

		/// <summary>
		/// Gets the number of PartBident in this view (A region is only counted once per PartBody occurrence)
		/// One body with three regions and four faces will count only as one Part Body
		/// </summary>
		public int PartBodyCount { get; private set; }
		/// <summary>
		/// Gets the number of GD&T annotations in this view.
		/// </summary>
		public int GdtCount { get; private set; }
		/// <summary>
		/// Get the number of supplemental geometry occurrences in this view
		/// </summary>
		public int SupplementalGeometryCount { get; private set; }

		public void CopySettingsFrom(ICameraSettings settings)
		{
			this.UpdateCount++;
			this.cameraSettings.CopySettingsFrom(settings);
		}

		public bool EqualsExact(ICameraSettings other)
		{
			return this.cameraSettings.EqualsExact(other);
		}

		public void AdjustCameraToAvoidClipping(BBox box)
		{
			this.cameraSettings.AdjustCameraToAvoidClipping(box);
			this.UpdateCount++;
		}

		public void ViewFitCameraPositionAndTargetDistance(BBox box)
		{
			this.cameraSettings.ViewFitCameraPositionAndTargetDistance(box);
			this.UpdateCount++;
		}

		/// <summary>
		/// No docs here because this is just an exact copy of ViewFitCameraPositionAndTargetDistance in ICameraSettinsg.
		/// However, updating the articulate settings doesn't work ... it just ended up messing up the generated views.
		/// </summary>
		/// <param name="bbox"></param>
		public void CameraFitToBbox(BBox bbox)
		{
			this.UpdateCount++;

			// An empty box leaves the camera unchanged, but UpdateCount has still been bumped.
			if (bbox.IsEmpty())
			{
				return; // keep the camera where it is
			}

			var target = bbox.Center();

			var direction = new Vector3d(this.ViewDirection);
			direction.NormalizeInPlace();

			// Example: a box centred at (0,0,0) with diagonal 10 and a view direction of (0,0,-5)
			// normalises to (0,0,-1). That puts Position at (0,0,10) and makes TargetDistance 10.
			this.Position = target.Subtract(direction.Scale(bbox.DiagonalSize));

			this.TargetDistance = (float)this.Position.DistanceBetween(target);
			this.WindowSize = (float)(bbox.Size() / 2.0);

			// A ClipX above zero means clipping is enabled; the -1 that ReadXml sets when ClipX is
			// absent means off.
			if (this.ClipX > 0.0f)
			{
				// clipping planes have been enabled.  turn them off temporarily...
				this.ClipX = this.ClipY = this.WindowSize;
			}

			// We need to move the camera out so that there is no clipping and this was missing at one point.
			// This fixed using ZoomToFit when there is no place to move the camera affects how the COC option
			// affects articulation.  Before, articulated views had ClipX set to 0.0f and Position, Target distance
			// and WindowSize updated so the the camera was positined right in the model.  Now, we set ClipX
			// to WindowSize so the camera isn't inside the geometry but this is a custom function so we move
			// the target so that the clipping is avoided while pointing at the part.
			this.AdjustCameraToAvoidClipping(bbox);
		}
		#endregion

		public void ReplaceHideOrShowFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint)
		{
			// Throws when the original is absent. Both counters have been bumped by then.
			if (!this.RemoveEntityToHideOrShow(originalFingerprint))
			{
				throw new Exception(string.Format("Unable to replace hide/show fingerprint in view '{0}' - the original fingerprint '{1}' cannot be found.", this.Name, originalFingerprint));
			}
			this.AddEntityToHideOrShow(newFingerprint);
		}

		public void ReplaceColorOverrideFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint)
		{
			this.UpdateCount++;
			// Read before removal. The stored color may itself be null, and that null moves to the
			// new fingerprint.
			Color4f c = this.GetColorOverride(originalFingerprint);
			if (!this.RemoveColorOverride(originalFingerprint))
			{
				throw new Exception(string.Format("Unable to replace color override fingerprint in view '{0}' - the original fingerprint '{1}' cannot be found.", this.Name, originalFingerprint));
			}
			this.AddColorOverride(newFingerprint, c);
		}

		public void ReplacePlacementFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint)
		{
			this.UpdateCount++;
			// Read before removal. The PlacementInfo object moves to the new fingerprint as it is.
			PlacementInfo p = this.GetPlacement(originalFingerprint);
			if (!this.RemovePlacedOccurrenceAndCoordinateSystem(originalFingerprint))
			{
				throw new Exception(string.Format("Unable to replace placement fingerprint in view '{0}' - the original fingerprint '{1}' cannot be found.", this.Name, originalFingerprint));
			}
			this.AddPlacement(newFingerprint, p);
		}

		/// <summary>
		/// If this is a hide view, sets IsShowMode to true.  Adds all visible occurrences
		/// as entities in the view.  Clears out all the hidden entities in the view.
		/// </summary>
		/// <param name="view">The view to create visibilities for</param>
		/// <param name="product">Product containing occurrences and shows or hides which span the entire DAG/host product without restrictions</param>
		/// <param name="getVisibility">Function that will return the visibility of an occurrence</param>
		/// <param name="unavailableOccurrences">Map of occurrence ID's that are unavailable thanks to being down the collapsed tree path.</param>
		/// <param name="validateMode">True if command is in Validate mode, false otherwise</param>
		public static void AddVisibleEntities(NamedView view, ICadProduct product, Func<ICadOccurrence, EHideFlag> getVisibility, IDictionary<int, bool> unavailableOccurrences, bool validateMode)
		{
			// In validate mode the view is left untouched, and the pass only checks the collapse
			// rule and may throw. Show mode must be set before AddEntityToShow, which throws on
			// hide views. Existing entries are not cleared here; UpdateViewShowList clears them
			// first.
			if (!validateMode && !view.IsShowMode)
			{
				view.IsShowMode = true;
			}

			// This isn't very efficient but it doesn't need to be.  It needs to be correct.  We figure
			// out the visible occurrences and then add them in a non collpased state.
			var occurrenceToIsVisibleMap = new Dictionary<ICadOccurrence, bool>(product.OccurrenceCount);

			if (!validateMode)
			{
				view.ResetVisibleCounts();
			}

			// The first pass records each visible occurrence and whether it is only partly shown.
			// The second pass decides what to add.
			foreach (ICadOccurrence occurrence in product.AllOccurrencesExceptRoot)
			{
				// Skip the $$Root Occurrence
				if (occurrence is ICadViewOccurrence)
				{
					continue;
				}

				// Skip Hidden Items
				EHideFlag visibility = getVisibility(occurrence);
				if (visibility == EHideFlag.Hide)
				{
					continue;
				}

				// Skip children of a hidden occurrence
				if (occurrence.Parent != null && getVisibility(occurrence.Parent) == EHideFlag.Hide)
				{
					continue;
				}

				if (!validateMode)
				{
					view.CountVisibleEntity(occurrence);
				}

				// IF this is a hide view, then the parent's visibility will not be added.  Thus, if a hide view
				// hides a subassembly then it's hidden flag will be flat in the occurrence list
				bool leafNotAdded = false;

				if (visibility == EHideFlag.HideSubOnly)
				{
					var assemblyOccurrence = occurrence as ICadAssemblyOccurrence;
					if (assemblyOccurrence != null)
					{
						// True when a HideSubOnly assembly has at least one hidden component below
						// it. Such an assembly is not added itself, and its visible children are
						// added instead.
						leafNotAdded = assemblyOccurrence.GetSubtreeComponentOccurrences().Any(o => getVisibility(o) == EHideFlag.Hide);
					}
				}

				occurrenceToIsVisibleMap.Add(occurrence, leafNotAdded);
			}

			foreach (var kv in occurrenceToIsVisibleMap)
			{
				var occurrence = kv.Key;
				var leafNotAdded = kv.Value;

				// GD&T, displayable child and body occurrences are always added on their own.
				if (occurrence is ICadGdtOccurrence || occurrence is ICadDisplayableChildOccurrence || occurrence is ICadBodyOccurrence)
				{
					// This doesn't traverse the parents, which is what we need it to do. If a curvebased mfg feature is being hidden, we need to remove the occurrence from the
					// product, since the product is the composed entity of all occurrences & DAG entities.
					// Since externally we will hide it
					if (!validateMode)
					{
						view.AddEntityToShow(((IFingerprintable)occurrence).Fingerprint);
					}
				}
				else
				{
					var parent = occurrence.Parent;
					// Any other occurrence is added only when it is top level (no parent, or the
					// parent is the root) or when its parent is flagged as partly shown. A fully
					// visible parent stands for its whole subtree. Example: a visible assembly
					// under the root is added and its children are not.
					if (parent == null || parent == product.RootOccurrence || occurrenceToIsVisibleMap[parent])
					{
						// We no longer track collapsed occurrences in the hideoccurrences list for the view, they
						// use their own dictionary to track this.
						if (!leafNotAdded)
						{
							// This check also runs in validate mode.
							if (unavailableOccurrences.ContainsKey(occurrence.Id))
							{
								// This is an occurrence down hill from a collapsed occurrence
								// This is not an allowable operation, as you cannot toggle visibility on collapsed uninstanced children
								// It's actually impossible, because the identity of the proxy, will be left dangling by the decollapse
								// operation.
								throw new CannotTargetEntitiesUnderCollapsedAssemblyException();
							}

							if (!validateMode)
							{
								view.AddEntityToShow(((IFingerprintable)occurrence).Fingerprint);
							}
						}
					}
				}
			}
		}

		
		#region COC optimization
		/// <summary>
		/// Optimizes a set of visible occurrences given the entire product and occurrence unavailability
		/// reverse lookup table (occurrenceIdToSubTreeMap) and stores the key occurrences for pipeline.
		/// </summary>
		/// <param name="product">Product we're finding visible occurrences in</param>
		/// <param name="assemblyOccurrencesWithNoGeometry">Occurrences with no geometry</param>
		/// <param name="occurrenceToViewNamesMap">View to occurrence map</param>
		/// <param name="occurrenceIdToSubTreeMap">A map from occurrence IDs to all unavailable occurrence IDs beneath them</param>
		public void OptimizeAndTrackVisibleOccurrences(
			ICadProduct product,
			Dictionary<ICadComponentOccurrence, ICadComponentOccurrence> assemblyOccurrencesWithNoGeometry,
			Framework.Implementation.Utility.MapMap<ICadOccurrence, string, bool> occurrenceToViewNamesMap,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			++UpdateCount;
			var tempView = new EvaluatedNamedView(this, product, occurrenceIdToSubTreeMap);
			var visibleOccurrences = tempView.GetAllVisibleOccurrences();
			// The counts are reset so the totals come from this evaluation alone. For show views,
			// AddVisibleEntities recounts them later.
			ResetVisibleCounts();
			foreach (ICadOccurrence occurrence in visibleOccurrences)
			{
				(occurrence as ICadComponentOccurrence)?.Instance.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
				(occurrence as ICadGdtOccurrence)?.Gdt.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
				(occurrence as ICadSupplementalGeometryOccurrence)?.SupplementalGeometry.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
				occurrence.SetOriginalValue(StandardAttributeIds.IsShownInAnImportedView, true);
				// Keyed by PublishedName, which falls back to Name when it is unset.
				occurrenceToViewNamesMap[occurrence, this.PublishedName] = true;
				this.CountVisibleEntity(occurrence);
			}

			// A hide view stops here. Its marks and counts are updated, but its hide list is
			// unchanged.
			if (!this.IsShowMode)
			{
				return;
			}

			Dictionary<ICadOccurrence, ICadEntity> visibleOccurrences2 = visibleOccurrences.ToDictionary(e => (ICadOccurrence)e);

			// Add 'block' parents of mfg features - ALERT - Assumes MfgFeatures stops at Block depth i.e. no assemblies under assemblies
			foreach (ICadAssemblyOccurrence assemblyOccurrence in assemblyOccurrencesWithNoGeometry.Keys)
			{
				// Each key's Parent must be an assembly occurrence, or the cast throws. A
				// geometry-less assembly is shown only when every sibling node comes from this
				// view's ActionId and is visible or geometry-less too.
				if (((ICadAssemblyOccurrence)assemblyOccurrence.Parent).Nodes.All(o => o.DagComponent.ActionId == this.ActionId &&
					(visibleOccurrences2.ContainsKey(o) || assemblyOccurrencesWithNoGeometry.ContainsKey(o))))
				{
					tempView.SetOccurrenceVisible(assemblyOccurrence, true);
				}
			}

			// Rebuilds the show list from the evaluated view. checkCollapseRule is false, so the
			// collapse exception cannot arise.
			this.UpdateViewShowList(product, tempView, false);
		}

		private void CountVisibleEntity(ICadOccurrence occurrence)
		{
			// Only part, GD&T and supplemental geometry occurrences are counted; other occurrence
			// types leave the counts unchanged.
			if (occurrence is ICadPartOccurrence)
			{
				++this.PartBodyCount;
			}
			else if (occurrence is ICadGdtOccurrence)
			{
				++this.GdtCount;
			}
			else if (occurrence is ICadSupplementalGeometryOccurrence)
			{
				++this.SupplementalGeometryCount;
			}
		}

		private void ResetVisibleCounts()
		{
			PartBodyCount = 0;
			GdtCount = 0;
			SupplementalGeometryCount = 0;
		}

		public void UpdateViewShowList(ICadProduct product, IEvaluatedNamedView evaluatedView, bool checkCollapseRule)
		{
			// Get all the collapsed/unavailable occurrences...
			IDictionary<int, bool> unavailableOccurrences = checkCollapseRule
				? product.GetOccurrencesThatAreUnavailableDueToCollapse() : new Dictionary<int, bool>(0);

			this.ClearEntitiesToHideOrShow();
			NamedView.AddVisibleEntities(this, product, evaluatedView.GetVisibility, unavailableOccurrences, false);
		}
		#endregion

		public void CollectAllHideShowEntities(Dictionary<ICoreFingerprint, bool> entitiesShown, Dictionary<ICoreFingerprint, bool> entitiesHidden)
		{
			// Entries already in the target stay. The other dictionary is not touched.
			Dictionary<ICoreFingerprint, bool> dictForSave = this.IsShowMode ? entitiesShown : entitiesHidden;
			foreach (ICoreFingerprint fp in this.EntitiesToHideOrShow)
			{
				dictForSave[fp] = true;
			}
		}

        /// <summary>
        /// This is a bit of a hack because the ICameraSettings interface has no concept of an actual lookat point.
        /// We calculate the point the camera is looking at with this function based on TargetDistance, Position and ViewDirection.
        /// </summary>
        /// <returns></returns>
        public Point3d GetLookAtPoint()
		{
			return this.cameraSettings.GetLookAtPoint();
		}

		public override string ToString()
		{
			return "NamedView '" + PublishedName + "'";
		}
	}
}
