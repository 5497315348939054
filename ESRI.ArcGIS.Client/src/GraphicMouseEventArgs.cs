using System;
using System.Windows;
using System.Windows.Input;

namespace ESRI.ArcGIS.Client
{
	/// <summary>
	/// Provides access to the mouse and MouseButton state information that is associated with Graphics mouse events.
	/// </summary>
	/// <remarks>
	/// A Graphic event is routed from it's source on its parent Map to the top of the visual tree. Passing through MapOverlay and finaly reaching the Map control.
	/// The point on the Graphic at which the event originated is provided in the constructor.
	/// This class replaces MouseButtonEventArgs and MouseEventArgs with a corrected GetPosition() method that allows the mouse position to be relative to different UI elements.
	/// </remarks>
	public class GraphicMouseEventArgs : EventArgs
	{
        /// <summary>
        /// Holds the WPF arguments so that position, stylus and source are read from them whenever
        /// they are asked for.
        /// </summary>
        private MouseEventArgs source;

		internal GraphicMouseEventArgs(Graphic g, MouseEventArgs args)
		{
			Graphic = g;
			source = args;
		}

		/// <summary>
		/// Returns the current position of the mouse or stylus pointer relative to a separately specified element.
		/// </summary>
		/// <param name="relativeTo">The candidate relative element.</param>
		/// <returns>A <see cref="System.Windows.Point"/> structure that represents the mouse or stylus pointer coordinates relative from a specified element.</returns>
		public Point GetPosition(UIElement relativeTo)
		{
			// The position is computed by WPF for the element passed in, so callers can get it
			// relative to any element.
			return source.GetPosition(relativeTo);
		}

		/// <summary>
		/// Gets a value that describes what generated the event.
		/// </summary>
		public StylusDevice StylusDevice { get { return source.StylusDevice; } }

		/// <summary>
		/// Gets a reference to the object that raised the event.
		/// </summary>
		public object OriginalSource { get { return source.OriginalSource; } }

		/// <summary>
		/// Gets the Graphic on which the mouse event occured.
		/// </summary>
		public Graphic Graphic { get; private set; }
	}

	/// <summary>
	/// Provides data for mouse button events. This class cannot be inherited.
	/// </summary>
	public sealed class GraphicMouseButtonEventArgs : GraphicMouseEventArgs
	{
        /// <summary>
        /// Kept next to the base field so that Handled reaches the MouseButtonEventArgs itself.
        /// </summary>
        private MouseButtonEventArgs source;

		internal GraphicMouseButtonEventArgs(Graphic g, MouseButtonEventArgs e)
			: base(g, e)
		{
			// Setting Handled writes to the wrapped WPF event, so it also changes how that routed
			// event continues through the tree.
			source = e;
		}

		/// <summary>
		/// Gets or sets a value that indicates whether this routed event has been handled in
		/// the application intermediate route through the tree.
		/// </summary>
		public bool Handled { get { return source.Handled; } set { source.Handled = value; } }
	}
}
