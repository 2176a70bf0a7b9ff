/*
 * Command arguments that carry a named view, reading and writing it through the view's own XML
 * code and forwarding fingerprint repairs to it. The View setter and ChangeActionId both copy the
 * action id onto the view, keeping the two in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs;

public class ViewCmdArgs : FingerprintBasedCommandArgs, IViewCmdArgs
{
	private INamedView view;

	public ViewCmdArgs(string commandName) : base(commandName)
	{
	}

	public INamedView View
	{
		get => view;

		set
		{
			view = value;
			// A null view throws here, since the action id is stamped on it.
			view.ActionId = ActionId;
		}
	}

	protected override void OnReadXml(
		XmlReader reader,
		Version scriptVersion,
		IFingerprintCatalog fingerprintCatalog)
	{
		// Assigns the field directly, so the View setter's action-id stamping does not run here.
		view = NamedView.CreateViewFromXml(
			reader,
			scriptVersion,
			null,
			null,
			fingerprintCatalog,
			null);
	}

	protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
	{
		view.WriteXml(writer, fingerprintCatalog, new Dictionary<DynamicAttributeId, int>());
	}

	public override void FixFingerprintEntityIds(ICadProduct product)
	{
		view.FixFingerprintEntityIds(product);
	}

	public override void AddMissingFingerprintInformation(ICadProduct product)
	{
		view.AddMissingFingerprintInformation(product);
	}

	public override bool Matches(ICommandArgs arg)
	{
		// Two argument sets match when their views are equal, whatever their other fields hold.
		return arg is ViewCmdArgs v && view.Equals(v.view);
	}

	public override void ChangeActionId(int newId)
	{
		base.ChangeActionId(newId);
		view.ActionId = newId;
	}

	public override string ToString()
	{
		return string.Format(CultureInfo.InvariantCulture,
			"{0} View name='{1}'", GetType().Name, view.PublishedName);
	}
}
