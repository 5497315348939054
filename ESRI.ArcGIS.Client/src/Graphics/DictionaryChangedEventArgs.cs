using System;
using System.Collections.Specialized;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Graphics
{
    /// <summary>
    /// Represents the event data for the <see cref="Graphic.DictionaryChanged"/> event.
    /// </summary>
    public sealed class DictionaryChangedEventArgs : EventArgs
    {
        /// <summary> The specific change that has occured to the <see cref="Graphic.Attributes"/>. </summary>
        public NotifyCollectionChangedAction Action { get; private set; }

        /// <summary> A key indicating a value in the <see cref="Graphic.Attributes"/>. </summary>
        public string Key { get; private set; }

        /// <summary> The old value which the <see cref="Key"/> was pointing to. </summary>
        public object OldValue { get; private set; }

        /// <summary> The new value pointed to by the <see cref="Key"/>. </summary>
        public object NewValue { get; private set; }

        /// <summary>
        /// The action and values are fixed at creation, with private setters, so handlers see a
        /// stable snapshot of the change.
        /// </summary>
        internal DictionaryChangedEventArgs(NotifyCollectionChangedAction action, string key, object oldValue, object newValue)
        {
            this.Action = action;
            this.Key = key;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
}
