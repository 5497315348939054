using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Simplified version of the CancellationToken Class. Adhoc relationship between 
    /// tasks and items if they want to get canceled.
    /// </summary>
    internal class CancellationToken
    {
        /// <summary>
        /// Actions run in registration order, on the thread that calls Cancel.
        /// </summary>
        List<Action> cancelActions = new List<Action>();
        
        /// <summary>
        /// Register an Action to be call upon when the CancellationToken IsCanceled
        /// </summary>
        /// <param name="action"></param>
        public void Register(Action action)
        {
            cancelActions.Add(action);
        }

        /// <summary>
        /// Flag to say whether or not the Execution of this task has been canceled.
        /// </summary>
        public bool IsCancellationRequested
        {
            get;
            private set;
        }

        /// <summary>
        /// Simple method to Call All Actions that have been registered.
        /// </summary>
        internal void Cancel()
        {
            // The guard makes Cancel run the actions at most once. An action registered after
            // cancellation is never invoked. An exception from one action stops the ones after it.
            if (!IsCancellationRequested)
            {
                IsCancellationRequested = true;
                foreach (Action action in this.cancelActions)
                {
                    action();
                }
            }
        }
    }
}
