/*
 * Observable collection of renderer infos that calls one callback whenever the legend could
 * change: items added, removed, replaced or cleared, any property change on an item, or a property
 * change on an item's Symbol. Each Insert, Remove, Set and Clear override keeps the handlers in
 * step with the items, so only current items and their symbols report. When an item's Symbol is
 * replaced, the handler moves from the old symbol to the new one.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client
{
	/// <summary>
	/// Collection of renderer infos that reports every change affecting the legend.
	/// </summary>
	/// <typeparam name="T">The renderer info type.</typeparam>
	internal class RendererInfoCollection<T> : ObservableCollection<T> where T : RendererInfo
	{
		/// <summary>
		/// The callback is invoked without a null check, so it must be given.
		/// </summary>
		private readonly Action _onLegendChanged;

		/// <summary>
		/// Initializes a new instance of the RendererInfoCollection class.
		/// </summary>
		/// <param name="onLegendChanged">Called whenever the legend changes.</param>
		public RendererInfoCollection(Action onLegendChanged)
		{
			_onLegendChanged = onLegendChanged;
		}

		protected override void ClearItems()
		{
			// Handlers are removed before the base call empties the list, because the items can no
			// longer be reached afterwards.
			foreach (T item in this)
			{
				UnsubscribeEvents(item);
			}
			base.ClearItems();
		}

		protected override void InsertItem(int index, T item)
		{
			SubscribeEvents(item);
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			// The outgoing item is read before removal so that its handlers can be detached.
			UnsubscribeEvents(this[index]);
			base.RemoveItem(index);
		}

		protected override void SetItem(int index, T item)
		{
			UnsubscribeEvents(this[index]);
			SubscribeEvents(item);
			base.SetItem(index, item);
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// The callback runs before the base class raises CollectionChanged to listeners.
			_onLegendChanged();
			base.OnCollectionChanged(e);
		}

		/// <summary>
		/// The old symbol can be detached only when the args carry it as
		/// PropertyChangedEventArgsEx; the callback runs for any property change, not only Symbol.
		/// </summary>
		private void RendererInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			RendererInfo rendererInfo = sender as RendererInfo;
			if (rendererInfo != null && e.PropertyName == "Symbol")
			{
				if (e is RendererInfo.PropertyChangedEventArgsEx)
				{
					Symbol oldSymbol = (e as RendererInfo.PropertyChangedEventArgsEx).OldValue as Symbol;
					if (oldSymbol != null)
					{
						oldSymbol.PropertyChanged -= OnLegendChanged;
					}
				}
				if (rendererInfo.Symbol != null)
				{
					rendererInfo.Symbol.PropertyChanged += OnLegendChanged;
				}
			}
			_onLegendChanged();
		}

		private void OnLegendChanged(object sender, PropertyChangedEventArgs e)
		{
			_onLegendChanged();
		}

		/// <summary>
		/// Null items are allowed and get no subscriptions.
		/// </summary>
		private void SubscribeEvents(T item)
		{
			if (item != null)
			{
				item.PropertyChanged += RendererInfo_PropertyChanged;
				if (item.Symbol != null)
				{
					item.Symbol.PropertyChanged += OnLegendChanged;
				}
			}
		}

		private void UnsubscribeEvents(T item)
		{
			if (item != null)
			{
				item.PropertyChanged -= RendererInfo_PropertyChanged;
				if (item.Symbol != null)
				{
					item.Symbol.PropertyChanged -= OnLegendChanged;
				}
			}
		}
	}
}
