/*
 * Keeps an ordered, observable list of animation frames and turns changes to the list, to any
 * frame, or to the sequence's own settings into one SequenceChanged event. The constructor
 * subscribes to the collection and to each non-null frame, and the collection handler moves frame
 * subscriptions as items are added or removed. Every SequenceChanged raise first bumps
 * UpdateCounter, so listeners can compare counters to spot edits. Identity and equality rest
 * solely on Id, which deep copies keep.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Animation
{
	public class AnimationSequence : IAnimationSequence
	{
		private string name;
		private PlayState playState;
		private KeyCellBinding workInstructionBinding;

		public event EventHandler<AnimationSequenceChangedEventArgs> SequenceChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		public AnimationSequence(
			AnimationSequenceId id,
			string name,
			ObservableCollection<IAnimationFrame> frames,
			KeyCellBinding workInstructionBinding)
		{
			Id = id;
			this.name = name;
			Frames = frames;
			this.workInstructionBinding = workInstructionBinding;
			// Frames already present are subscribed here because CollectionChanged only reports
			// later additions.
			frames.CollectionChanged += StepsCollectionChanged;
			foreach (var frame in frames)
			{
				if (frame != null)
				{
					frame.PropertyChanged += HandleItemInCollectionChanged;
				}
			}
		}

		private void StepsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (IAnimationFrame i in e.OldItems)
				{
					if (i != null)
					{
						i.PropertyChanged -= HandleItemInCollectionChanged;
					}
				}
			}

			if (e.NewItems != null)
			{
				foreach (IAnimationFrame i in e.NewItems)
				{
					if (i != null)
					{
						i.PropertyChanged += HandleItemInCollectionChanged;
					}
				}
			}

			// Structural changes are reported with no property name and no frame.
			FireSequenceChanged(null, null);
		}

		private void HandleItemInCollectionChanged(object sender, PropertyChangedEventArgs e)
		{
			// Dirty-flag flips on a frame are not treated as sequence edits.
			if (e.PropertyName == "IsDirty")
			{
				return;
			}

			FireSequenceChanged(e.PropertyName, (IAnimationFrame)sender);
		}

		private void FireSequenceChanged(string changedPropertyName, IAnimationFrame changedFrame)
		{
			// Incremented before raising, so handlers already see the new count.
			UpdateCounter++;
			SequenceChanged?.Invoke(this, new AnimationSequenceChangedEventArgs(changedPropertyName, changedFrame));
		}

		public KeyCellBinding WorkInstructionBinding
		{
			get => workInstructionBinding;

			set
			{
				if (workInstructionBinding == value)
				{
					return;
				}

				workInstructionBinding = value;
				FirePropertyChanged("WorkInstructionBinding");
			}
		}

		public string Name
		{
			get => name;

			set
			{
				if (name == value)
				{
					return;
				}

				name = value;
				FirePropertyChanged("Name");
			}
		}

		public ObservableCollection<IAnimationFrame> Frames { get; }

		public IAnimationSequence DeepCopy(ICadDocument cadDocument)
		{
			return DoDeepCopy(cadDocument, /*preserveId=*/false);
		}

		public IAnimationSequence DeepCopyAndPreserveId(ICadDocument cadDocument)
		{
			return DoDeepCopy(cadDocument, /*preserveId=*/true);
		}

		/// <summary>
		/// Only the frames' views honour preserveId; the sequence Id is reused either way, so the
		/// copy equals the original under Equals.
		/// </summary>
		private IAnimationSequence DoDeepCopy(ICadDocument cadDocument, bool preserveId)
		{
			var copiedFrames = new ObservableCollection<IAnimationFrame>();
			foreach (var step in Frames)
			{
				// Null slots stay null so that indices match the source.
				copiedFrames.Add(step == null ? null : step.DeepCopy(cadDocument, preserveId));
			}

			// The new sequence subscribes to the copied collection and to the frames added before
			// construction.
			return new AnimationSequence(Id, name, copiedFrames, workInstructionBinding)
			{
				UpdateCounter = UpdateCounter
			};
		}

		public PlayState PlayState
		{
			get => playState;

			set
			{
				if (playState == value)
				{
					return;
				}

				playState = value;
				FirePropertyChanged("PlayState");
			}
		}

		public void IncrementUpdateCounter()
		{
			UpdateCounter++;
		}

		public int UpdateCounter { get; private set; }

		public IAnimationFrame GetFrame(ViewId containedViewId)
		{
			// Returns the first non-null frame whose view has the given id, or null if none does.
			return
				Frames.FirstOrDefault(step => step != null && step.ContainedView.ViewId == containedViewId);
		}

		public int GetFrameIndex(ViewId containedViewId)
		{
			for (int i = 0; i < Frames.Count; i++)
			{
				var step = Frames[i];
				if (step != null && step.ContainedView.ViewId == containedViewId)
				{
					return i;
				}
			}

			// Returns -1 when no frame's view has that id.
			return -1;
		}

		public void InsertDuplicateFrame(ViewId containedViewId, string newFrameName)
		{
			// Insert a duplicate step right after the indexed view.  This is different than simply
			// calling Steps.Insert(),  because we need to get a deep copy of the step, and
			// because (in theory) the indexed view cannot be assumed to be the last view when
			// the user decides to append steps (e.g. from the NVTool).

			var existingFrame = GetFrame(containedViewId);
			// The id must belong to a frame here; otherwise existingFrame is null and the DeepCopy
			// call below throws. Example: with frames A, B, C and B's view id, the index is 2,
			// giving A, B, B', C.
			int newFrameIndex = Frames.IndexOf(existingFrame) + 1;
			var duplicateFrame = existingFrame.DeepCopy(null, /*preserveId=*/false);
			// A fresh id keeps GetFrame and GetFrameIndex from matching the duplicate when given
			// the source's id.
			duplicateFrame.ContainedView.GenerateNewId();
			duplicateFrame.ContainedViewName = newFrameName;
			// Inserting raises CollectionChanged, which subscribes the duplicate and raises
			// SequenceChanged once.
			Frames.Insert(newFrameIndex, duplicateFrame);
		}

		private void FirePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

			// PlayState reaches only PropertyChanged listeners; every other sequence property also
			// counts as a sequence edit.
			if (propertyName == "PlayState")
			{
				return;
			}

			FireSequenceChanged(propertyName, null);
		}

		public AnimationSequenceId Id { get; }

		public override bool Equals(object obj)
		{
			if (!(obj is AnimationSequence sequence))
			{
				return false;
			}

			return Id.Equals(sequence.Id);
		}

		public override int GetHashCode() => Id.GetHashCode();

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture,
				"AnimationSequence Name={0} FrameCount={1}",
				name, Frames.Count);
		}
	}
}
