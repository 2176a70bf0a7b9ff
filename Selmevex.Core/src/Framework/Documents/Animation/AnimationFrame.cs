/*
 * Models one animation frame around a named view that must not be null, and keeps a playback time,
 * a camera flag, a dirty flag and a problem flag. Each setter raises PropertyChanged only when the
 * stored value changes, and AnimationSequence listens to those events. DeepCopy builds a new frame
 * around a copied view and carries over the time and the camera flag, while the dirty and problem
 * flags start false.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Framework.Documents.Animation;

public class AnimationFrame : IAnimationFrame
{
	private bool isDirty;
	private bool useThisCamera;
	private bool hasAnimationProblem;

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// A new frame starts at 2.0 until Time is set.
	/// </summary>
	private double time = 2.0;

	public AnimationFrame(INamedView containedView)
	{
		if (containedView == null)
		{
			throw new ArgumentNullException("containedView");
		}

		ContainedView = containedView;
	}

	public IAnimationFrame DeepCopy(ICadDocument cadDocument,
		bool preserveId)
	{
		return new AnimationFrame(preserveId
			? ContainedView.DeepCopyAndPreserveId(cadDocument)
			: ContainedView.DeepCopy(cadDocument))
		{
			time = time,
			useThisCamera = useThisCamera
		};
	}

	public INamedView ContainedView { get; }

	public string ContainedViewName
	{
		// The getter and setter touch different view members: reading uses PublishedName, while
		// writing sets Name and resets PublishedName to null.
		get => ContainedView == null ? null : ContainedView.PublishedName;

		set
		{
			ContainedView.Name = value;
			ContainedView.PublishedName = null;
			FirePropertyChanged("ContainedViewName");
		}
	}

	public double Time
	{
		get => time;

		set
		{
			if (time == value)
			{
				return;
			}

			// Negative times are stored as 0; for example, setting -1.5 stores 0.
			time = value < 0 ? 0 : value;
			FirePropertyChanged("Time");
		}
	}

	private void FirePropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	public bool IsDirty
	{
		get => isDirty;

		set
		{
			if (isDirty == value)
			{
				return;
			}

			isDirty = value;
			FirePropertyChanged("IsDirty");
		}
	}

	public bool UseThisCamera
	{
		get => useThisCamera;

		set
		{
			if (useThisCamera == value)
			{
				return;
			}

			useThisCamera = value;
			FirePropertyChanged("UseThisCamera");
		}
	}

	public bool HasAnimationProblem
	{
		get => hasAnimationProblem;

		set
		{
			if (hasAnimationProblem == value)
			{
				return;
			}

			hasAnimationProblem = value;
			FirePropertyChanged("HasAnimationProblem");
		}
	}

	public override string ToString()
	{
		return string.Format(CultureInfo.InvariantCulture, "animationFrame Name={0}, Time={1}, UseCamera={2}, IsDirty={3}, ContainedView={4}",
			ContainedViewName, Time, UseThisCamera, IsDirty, ContainedView);
	}
}
