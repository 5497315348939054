/*
 * Four sealed event argument types, one per mensuration result kind, each pairing a result with
 * the user token it hands to the TaskEventArgs base constructor. Their constructors and Result
 * setters are internal, so only code in this assembly can create these arguments or replace their
 * results.
 */
using System.Windows;
using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client.Tasks
{
    public sealed class MensurationHeightEventArgs : TaskEventArgs
    {
        internal MensurationHeightEventArgs(MensurationHeightResult result, object userToken)
            : base(userToken)
        {
            Result = result;
        }
        /// <summary>
        /// The internal setter lets code in this assembly replace the result after construction,
        /// while other callers can only read it.
        /// </summary>
        public MensurationHeightResult Result { get; internal set; }
    }

    public sealed class MensurationLengthEventArgs : TaskEventArgs
    {
        internal MensurationLengthEventArgs(MensurationLengthResult result, object userToken)
            : base(userToken)
        {
            Result = result;
        }
        public MensurationLengthResult Result { get; internal set; }
    }

    public sealed class MensurationPointEventArgs : TaskEventArgs
    {
        internal MensurationPointEventArgs(MensurationPointResult result, object userToken)
            : base(userToken)
        {
            Result = result;
        }
        public MensurationPointResult Result { get; internal set; }
    }

    public sealed class MensurationAreaEventArgs : TaskEventArgs
    {
        internal MensurationAreaEventArgs(MensurationAreaResult result, object userToken)
            : base(userToken)
        {
            Result = result;
        }
        public MensurationAreaResult Result { get; internal set; }
    }
}
