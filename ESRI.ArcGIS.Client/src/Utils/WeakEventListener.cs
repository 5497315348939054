using System;

namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Stands between an event source and a listening instance, holding the instance weakly, so
    /// that the subscription does not keep the instance alive. Once the instance has been
    /// collected, the next event detaches the listener from the source.
    /// </summary>
    /// <typeparam name="TInstance">Type of the listening instance.</typeparam>
    /// <typeparam name="TSource">Type of the event's sender.</typeparam>
    /// <typeparam name="TEventArgs">Type of the event's data.</typeparam>
    internal sealed class WeakEventListener<TInstance, TSource, TEventArgs> where TInstance : class
    {
        private readonly WeakReference weakInstance;

        /// <summary>
        /// Called with the live instance for each event.
        /// </summary>
        public Action<TInstance, TSource, TEventArgs> OnEventAction { get; set; }

        /// <summary>
        /// Called once on <see cref="Detach"/>; it unsubscribes <see cref="OnEvent"/> from the
        /// source.
        /// </summary>
        public Action<WeakEventListener<TInstance, TSource, TEventArgs>> OnDetachAction { get; set; }

        public WeakEventListener(TInstance instance)
        {
            if (instance == null)
                throw new ArgumentNullException("instance");
            weakInstance = new WeakReference(instance);
        }

        /// <summary>
        /// The handler to subscribe to the source's event.
        /// </summary>
        public void OnEvent(TSource source, TEventArgs eventArgs)
        {
            TInstance target = (TInstance)weakInstance.Target;
            if (target != null)
            {
                if (OnEventAction != null)
                    OnEventAction(target, source, eventArgs);
            }
            else
            {
                Detach();
            }
        }

        /// <summary>
        /// Unsubscribes from the source through <see cref="OnDetachAction"/>, once.
        /// </summary>
        public void Detach()
        {
            Action<WeakEventListener<TInstance, TSource, TEventArgs>> onDetach = OnDetachAction;
            if (onDetach != null)
            {
                OnDetachAction = null;
                onDetach(this);
            }
        }
    }
}
