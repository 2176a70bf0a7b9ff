/*
 * Holds the computed state of one animation frame: its time, camera, source view, clipping planes,
 * the entities to hide and show, the hidden and effectively hidden entity maps, per-occurrence
 * start and end placements, colour overrides and flashing part occurrences. The constructor swaps
 * each null collection argument for an empty one and derives the Id lists from the entity lists
 * once. DeepCopy starts from a memberwise clone and then gives the copy its own entity lists,
 * placement list, colour dictionary and flashing set.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
	public class EvaluatedAnimationFrame : IEvaluatedAnimationFrame
	{
		private List<ICadEntity> entitiesToHide;
		private List<ICadEntity> entitiesToShow;
		private readonly Dictionary<ICadEntity, ICadEntity> hiddenEntities;
		private readonly Dictionary<ICadEntity, ICadEntity> effectiveHiddenEntities;
		private List<OccurrenceFullMatrixDetails> placementData;
		private Dictionary<ICadPartOccurrence, Color4f> colorData;

		public EvaluatedAnimationFrame(double time, ICameraSettings cameraSettings, List<ICadEntity> entitiesToHide, List<ICadEntity> entitiesToShow,
			Dictionary<ICadEntity, ICadEntity> hiddenEntities, Dictionary<ICadEntity, ICadEntity> effectiveHiddenEntities, List<OccurrenceFullMatrixDetails> placementData, 
			INamedView originalView, IEnumerable<Plane3d>clippingPlanes, Dictionary<ICadPartOccurrence, Color4f> colorData, HashSet<ICadPartOccurrence >flashingSet)
		{
			Time = time;
			OriginalView = originalView;
			ClippingPlanes = clippingPlanes;

			this.placementData = placementData ?? new List<OccurrenceFullMatrixDetails>(0);
			CameraSettings = cameraSettings;
			this.entitiesToHide = entitiesToHide ?? new List<ICadEntity>(0);
			this.entitiesToShow = entitiesToShow ?? new List<ICadEntity>(0);
			this.hiddenEntities = hiddenEntities ?? new Dictionary<ICadEntity, ICadEntity>(0);
			this.effectiveHiddenEntities = effectiveHiddenEntities ?? new Dictionary<ICadEntity, ICadEntity>(0);
			this.colorData = colorData ?? new Dictionary<ICadPartOccurrence, Color4f>();
			FlashingSet = flashingSet ?? new HashSet<ICadPartOccurrence>();

			// The Ids are taken once, here. Nothing in this class changes the entity lists
			// afterwards, so these lists stay in step with EntitiesToHide and EntitiesToShow.
			EntityIdsToHide = new List<int>(this.entitiesToHide.Select(occurrence => occurrence.Id));

			EntityIdsToShow = new List<int>(this.entitiesToShow.Select(occurrence => occurrence.Id));
		}

		public IEvaluatedAnimationFrame DeepCopy()
		{
			// MemberwiseClone copies references, so the copy shares the two hidden-entity
			// dictionaries, the Id lists, the clipping planes, the camera settings and the view
			// with this frame. Only the collections rebuilt below are the copy's own.
			var copy = (EvaluatedAnimationFrame) this.MemberwiseClone();

			copy.entitiesToHide = new List<ICadEntity>();
			copy.entitiesToHide.AddRange(entitiesToHide);

			copy.entitiesToShow = new List<ICadEntity>();
			copy.entitiesToShow.AddRange(entitiesToShow);

			copy.placementData = new List<OccurrenceFullMatrixDetails>();
			foreach (var op in placementData)
			{
				// Each placement entry is copied through its own DeepCopy. The copy's entries can
				// then be changed without touching this frame's entries.
				copy.placementData.Add(op.DeepCopy());
			}

			copy.colorData = new Dictionary<ICadPartOccurrence, Color4f>();
			foreach (var pair in colorData)
			{
				copy.colorData.Add(pair.Key, pair.Value);
			}

			copy.FlashingSet = new HashSet<ICadPartOccurrence>();
			foreach (var flashing in FlashingSet)
			{
				copy.FlashingSet.Add(flashing);
			}
			return copy;
		}

		public HashSet<ICadPartOccurrence> FlashingSet { get; private set; }
		/// <summary>
		/// The dictionaries are handed out directly, so callers can change the frame's contents
		/// through them.
		/// </summary>
		public IDictionary<ICadPartOccurrence, Color4f> ColorData => colorData;
		public IDictionary<ICadEntity, ICadEntity> HiddenEntities => hiddenEntities;
		public IDictionary<ICadEntity, ICadEntity> EffectiveHiddenEntities => effectiveHiddenEntities;
		/// <summary>
		/// AsReadOnly stops callers from adding or removing entries. The entries themselves can
		/// still be changed.
		/// </summary>
		public IList<OccurrenceFullMatrixDetails> PlacementData => placementData.AsReadOnly();
		public INamedView OriginalView { get; }
		public double Time { get; }
		public ICameraSettings CameraSettings { get; }
		public IList<ICadEntity> EntitiesToHide => entitiesToHide.AsReadOnly();
		public IList<ICadEntity> EntitiesToShow => entitiesToShow.AsReadOnly();
		public List<int> EntityIdsToHide { get; }
		public List<int> EntityIdsToShow { get; }

		public IEnumerable<Plane3d> ClippingPlanes { get; }
	}
}
