using System;
using System.Windows;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
/// <summary>
/// Raised after an edit finishes; Success says whether it worked, and Results holds what came back.
/// </summary>
public sealed class EndEditEventArgs : EventArgs
{
    /// <summary>
    /// Internal so only this library raises the event; both values are fixed once built.
    /// </summary>
    internal EndEditEventArgs(EditResults results, bool success)
    {
      Results = results;
      Success = success;
    }

    /// <summary>
    /// Gets the results of the edit operation.
    /// </summary>
    public EditResults Results { get; private set; }

    /// <summary>
    /// Gets whether the edit operation succeeded.
    /// </summary>
    public bool Success { get; private set; }
}
/// <summary>
/// Raised before an edit is sent. A handler can set Cancel to stop it and can read the pending
/// adds, deletes and updates.
/// </summary>
public sealed class BeginEditEventArgs : EventArgs
{
    /// <summary>
    /// The lists are stored as passed in, not copied, so a handler sees the same instances the
    /// caller holds.
    /// </summary>
    internal BeginEditEventArgs(IList<Graphic> adds, IList<Graphic> deletes, IList<Graphic> updates)
    {
      Adds = adds;
      Deletes = deletes;
      Updates = updates;
    }

    /// <summary>
    /// Gets or sets whether the edit operation should be canceled.
    /// </summary>
    public bool Cancel { get; set; }

    /// <summary>
    /// Gets the list of graphics that are being added.
    /// </summary>
    public IList<Graphic> Adds { get; private set; }

    /// <summary>
    /// Gets the list of graphics that are being deleted.
    /// </summary>
    public IList<Graphic> Deletes { get; private set; }

    /// <summary>
    /// Gets the list of graphics that are being updated.
    /// </summary>
    public IList<Graphic> Updates { get; private set; }
}
}
