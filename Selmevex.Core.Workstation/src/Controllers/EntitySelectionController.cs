/*
 * Lists the components that the restructure command accepts as a legal new reference for a given
 * set of instances, shows the list in a view, and returns the fingerprint of the entry the user
 * picks. The constructor fills the view and preselects the incoming selection when it is a listed
 * component. GetEntityFingerprint then displays the view and returns a fingerprint only if
 * SelectionCompleted fired while the view was shown. The wasAccepted flag is set only by that
 * completion handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using IEntityIdList = System.Collections.Generic.IEnumerable<int>;

namespace Selmevex.Core.Workstation.Controllers
{
	/// <summary>
	/// Controller which supports picking an entity to reference based on the legal changes to the key structure.
	/// </summary>
	public class EntitySelectionController
	{
		private readonly IEntitySelectionView view;
		private readonly ICadProduct product;
		private bool wasAccepted = false;

		public EntitySelectionController(IEntitySelectionView view, object selection, IEntityIdList instanceIdConstraint, ICadProduct product)
		{
			this.view = view;
			this.product = product;
			// Each id is turned into an instance through product.InstanceById, and the result is
			// built into a list once, so every legality check reuses it.
			var constraint = instanceIdConstraint.Select(product.InstanceById).ToList();

			IRestructureProductCmd restructureProductCmd = new RestructureProductCmd();
			var items = LoadData(product, restructureProductCmd, constraint);
			view.SetDataSource(items);

			var effectiveSelection = selection as ICadDagComponent;
			if (effectiveSelection != null)
			{
				// If the incoming component was filtered out as not legal, FirstOrDefault yields
				// null and nothing is preselected.
				view.SelectedItem = items.FirstOrDefault(c => c.Id == effectiveSelection.Id);
			}

			view.SelectionCompleted += view_SelectionCompleted;
		}

		private static BindingList<EntitySelectionItem> LoadData(ICadProduct product, IRestructureProductCmd can, List<ICadInstance> instanceConstraint)
		{
			BindingList<EntitySelectionItem> list = new BindingList<EntitySelectionItem>();
			foreach (var component in product.Components)
			{
				// Components that fail the legality check are skipped; the rest keep the order of
				// product.Components.
				if (!can.IsLegalChangeInstanceReference(instanceConstraint, component)) continue;
				list.Add(new EntitySelectionItem(component.PublishedName, component.Id));
			}
			return list;
		}

		private void view_SelectionCompleted(object sender, EventArgs e)
		{
			view.Close();
			this.wasAccepted = true;
		}

		public ICoreFingerprint GetEntityFingerprint()
		{
			view.Display();
			// If the view was closed without completing a selection, the flag is still false and
			// the method returns null.
			if (wasAccepted)
			{
				var selection = view.SelectedItem;
				if (selection != null)
				{
					return product.EntityById(selection.Id).Fingerprint;
				}
			}
			return null;
		}

		/// <summary>
		/// A list entry that shows the component's published name through ToString and keeps its id
		/// so that the pick can be mapped back to an entity.
		/// </summary>
		public class EntitySelectionItem
		{
			private readonly string name;
			private readonly int id;

			public EntitySelectionItem(string name, int id)
			{
				this.name = name;
				this.id = id;
			}

			public int Id
			{
				get { return id; }
			}

			public override string ToString()
			{
				return name;
			}
		}
	}
}
