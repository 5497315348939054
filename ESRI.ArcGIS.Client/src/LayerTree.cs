/*
 * Builds a visibility tree of map-service layers from LayerInfo entries, nesting each sublayer
 * under its parent item, and converts between per-item visibility flags and a flat list of visible
 * leaf layer IDs. SetVisibleLayers resets every flag and then marks each listed layer, its
 * descendants and its ancestors visible. GetVisibleLayers walks down from the roots and returns
 * only leaves reached through visible items.
 */
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.Client
{
	internal sealed class LayerTree
	{
		public LayerTree()
		{
			_treeItems = new List<LayerTreeItem>();
		}

		public LayerTree(LayerInfo[] layerInfos)
			: this()
		{
			// Every layer goes to the root first so that the second pass can find any ID with
			// GetItem and then move sublayers under their parent.
			foreach (LayerInfo layerInfo in layerInfos)
			{
				Add(new LayerTreeItem
				{
					LayerID = layerInfo.ID,
					Visible = layerInfo.DefaultVisibility
				});
			}

			foreach (LayerInfo layerInfo in layerInfos)
			{
				if (layerInfo.SubLayerIds != null)
				{
					LayerTreeItem item = GetItem(layerInfo.ID);
					item.Children = new LayerTree();
					foreach (int layerID in layerInfo.SubLayerIds)
					{
						LayerTreeItem child = GetItem(layerID);
						if (child != null)
						{
							item.Children.Add(child);
							child.Parent = item;
							Remove(child);
						}
					}
				}
			}
		}

		public void SetVisibleLayers(int[] visibleLayers)
		{
            if (visibleLayers == null)
                return;
			foreach (LayerTreeItem item in Descendants)
			{
				item.Visible = false;
			}

			foreach (int layerID in visibleLayers)
			{
				LayerTreeItem item = GetItem(layerID);
				if (item != null)
				{
					if (item.Children != null)
					{
						foreach (LayerTreeItem child in item.Children.Descendants)
						{
							child.Visible = true;
						}
					}

					// Ancestors are marked visible because GetVisibleLayers stops at any hidden
					// group; for example, listing 3 under group 0 leaves both visible and yields
					// {3}.
					do
					{
						item.Visible = true;
						item = item.Parent;
					} while (item != null);
				}
			}
		}

		public IEnumerable<int> GetVisibleLayers()
		{
			var visibleLayers = new List<int>();
			foreach (LayerTreeItem item in _treeItems)
			{
				if (item.Visible)
				{
					// Group items contribute the IDs of their visible leaves, not their own ID.
					if (item.Children == null)
					{
						visibleLayers.Add(item.LayerID);
					}
					else
					{
						visibleLayers.AddRange(item.Children.GetVisibleLayers());
					}
				}
			}
			return visibleLayers;
		}

		public bool GetLayerVisibility(int layerID)
		{
			LayerTreeItem item = GetItem(layerID);
			return item != null && item.Visible;
		}

		public bool SetLayerVisibility(int layerID, bool visible)
		{
			LayerTreeItem item = GetItem(layerID);
		    if (item == null)
		        return false;

		    // Returns true only when the flag actually changes; unknown IDs return false from the
		    // check above.
		    bool changed = item.Visible != visible;
		    item.Visible = visible;
		    return changed;
		}

		private void Add(LayerTreeItem item)
		{
			_treeItems.Add(item);
		}

		private void Remove(LayerTreeItem item)
		{
			_treeItems.Remove(item);
		}

		private LayerTreeItem GetItem(int layerID)
		{
			// Returns the first depth-first match, or null when no item has the ID.
			return Descendants.FirstOrDefault(item => item.LayerID == layerID);
		}

		private IEnumerable<LayerTreeItem> Descendants
		{
			get
			{
				foreach (LayerTreeItem item in _treeItems)
				{
					yield return item;
					if (item.Children != null)
					{
						foreach (LayerTreeItem child in item.Children.Descendants)
						{
							yield return child;
						}
					}
				}
			}
		}

		private sealed class LayerTreeItem
		{
			public int LayerID;
			public bool Visible;
			public LayerTree Children;
			public LayerTreeItem Parent;
		}
		private readonly List<LayerTreeItem> _treeItems;
	}
}
