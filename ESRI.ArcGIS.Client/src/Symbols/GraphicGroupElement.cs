/*
 * Renders one graphic as a group of child GraphicElements, one per component geometry given to
 * AddGeometry, hosted in the "Canvas" part of the group template. Create resolves a single element
 * symbol from the renderer or the graphic. Each child is a new Graphic that takes this symbol plus
 * the group graphic's attributes and selection. Children ignore their own mouse events; the group
 * pushes hover and selection state down to them. For marker symbols, ArrangeOverride places each
 * child at its point relative to the top-left corner of the group's extent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using Point = System.Windows.Point;
using System;

namespace ESRI.ArcGIS.Client.Symbols
{
    using Geometry = ESRI.ArcGIS.Client.Geometry.Geometry;

    internal class GraphicGroupElement : GraphicElement
    {


        /// <summary>
        /// A strong reference to the source graphic, kept beside the base class's weak reference;
        /// ChangeVisualState reads its Selected value.
        /// </summary>
        private Graphic graphic;
        private IRenderer renderer;

        private Symbol elementSymbol;



        /// <summary>
        /// Pairs one component geometry with the child graphic and element that draw it.
        /// </summary>
        private class GElement
        {
            public Geometry Geometry;
            public GraphicElement Element;
            public Graphic Graphic;
        }

        private class GroupSymbol : Symbol
        {

            public GroupSymbol() : base()
            {
                this.ControlTemplate = ResourceData.Dictionary["GraphicGroupElement"] as ControlTemplate;
            }
        }


        // Initializes a new instance of the <see cref="GraphicGroupElement"/> class.
        private GraphicGroupElement(Graphic g, Geometry displayGeometry, IRenderer renderer)
            : base(g, displayGeometry, renderer)
        {
            GraphicElements = new List<GElement>();

            // If true, the element will take focus when the user presses the TAB key.
            // Graphic Elements don't take focus.
            IsTabStop = false;
        }

        /// <summary>
        /// Children were built with ignoreMouseEvents true, so their hover flag is set here and
        /// their state refreshed before the group's own leave handling runs.
        /// </summary>
        protected override void GraphicElement_MouseLeave(Object sender, MouseEventArgs e)
        {
            foreach (GElement g in GraphicElements)
            {
                g.Element.isMouseOver = false;
                g.Element.ChangeVisualState(true);
            }
            base.GraphicElement_MouseLeave(sender, e);
        }

        /// <summary>
        /// Mirrors the leave handler, marking every child as hovered before the base starts the
        /// hover timer.
        /// </summary>
        protected override void GraphicElement_MouseEnter(Object sender, MouseEventArgs e)
        {
            foreach (GElement g in GraphicElements)
            {
                g.Element.isMouseOver = true;
                g.Element.ChangeVisualState(true);
            }
            base.GraphicElement_MouseEnter(sender, e);
        }

        /// <summary>
        /// Updates the visual state of the graphic element. Should be called after a template has been applied.
        /// </summary>
        /// <param name="useTransitions">If true, uses transitions such has fading.</param>
        internal override void ChangeVisualState(bool useTransitions)
        {
            // Does not call the base; it copies the group graphic's selection onto each child
            // graphic so each child's own Selected check picks it up.
            foreach (GElement g in GraphicElements)
            {
                g.Graphic.SetValue(Graphic.SelectedProperty, graphic.Selected);
                g.Element.ChangeVisualState(useTransitions);
            }
        }

        /// <summary>
        /// Creates a MultiElement.
        /// </summary>
        /// <param name="g">The g.</param>
        /// <param name="displayGeometry">The display geometry.</param>
        /// <param name="renderer">The renderer.</param>
        /// <returns></returns>
        public static GraphicGroupElement Create(Graphic g, Geometry displayGeometry, IRenderer renderer)
        {
            // A null renderer keeps the base constructor from querying the renderer, so its symbol
            // comes from g.Symbol; the group template then replaces that template.
            var element = new GraphicGroupElement(g, displayGeometry, null);
            element.Template = ResourceData.Dictionary["GraphicGroupElement"] as ControlTemplate;
            element.graphic = g;
            element.Geometry = displayGeometry;

            element.renderer = renderer;
            if (renderer != null)
                element.elementSymbol = renderer.GetSymbol(g);
            else
                element.elementSymbol = g.Symbol;


            // Stores the resolved element symbol on the graphic's _dataContext.
            g._dataContext.Symbol = element.elementSymbol;

            return element;
        }

        private List<GElement> GraphicElements
        {
            get;
            set;
        }

        internal Symbol ElementSymbol
        {
            get
            {
                return elementSymbol;
            }
        }

        /// <summary>
        /// Adds a component geometry
        /// </summary>
        /// <param name="geom"></param>
        public void AddGeometry(Geometry geom)
        {
            // The child graphic takes the component geometry, the shared element symbol, and the
            // group graphic's attributes and current selection.
            GElement element = new GElement()
            {
                Geometry = geom,
                Graphic = new Graphic() { Geometry = geom, Symbol = elementSymbol, Attributes = graphic.Attributes, Selected = graphic.Selected }
            };
            // With no display geometry, no renderer and ignoreMouseEvents set to true, the child
            // leaves all mouse handling to the group.
            element.Element = new GraphicElement(element.Graphic, null, null, true);


            GraphicElements.Add(element);


            // The canvas is null until the template is applied; in that case OnApplyTemplate
            // attaches the child later.
            var canvas = GetChild("Canvas") as Panel;
            if (canvas != null)
                canvas.Children.Add(element.Element);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Arrange the subelements

            Envelope e = Geometry.Extent;
            if (e != null)
            {
                LayerCanvas lc = Parent as LayerCanvas;

                // Example: extent XMin 100 and YMax 500, resolution 10, point (150, 450) gives
                // Left 5 and Top 5.
                if (ElementSymbol is MarkerSymbol && lc != null)
                {
                    var m = ElementSymbol as MarkerSymbol;
                    double res = lc.Resolution;
                    double xOff = m.OffsetX;
                    double yOff = m.OffsetY;

                    foreach (GElement element in GraphicElements)
                    {
                        // Each component is read as a MapPoint here.
                        var geom = element.Geometry as MapPoint;
                        double left = (geom.X - e.XMin) / res;
                        double top = (e.YMax - geom.Y) / res;
                        element.Element.SetValue(Canvas.LeftProperty, left);
                        element.Element.SetValue(Canvas.TopProperty, top);

                    }
                }
            }


            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Size is the extent divided by the parent canvas resolution, e.g. a 200 by 100 map-unit
        /// extent at resolution 10 gives 20 by 10.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Envelope e = Geometry.Extent;
            LayerCanvas lc = Parent as LayerCanvas;
            double res = lc.Resolution;
            var size = new Size(e.Width / res, e.Height / res);
            return size;
        }


        public override void OnApplyTemplate()
        {
            var canvas = GetChild("Canvas") as Panel;

            foreach (GElement elem in GraphicElements)
            {
                // The Parent check skips children that AddGeometry already placed on the canvas.
                if (elem.Element.Parent == null)
                     canvas.Children.Add(elem.Element);
            }

            // Runs after the children are attached, so the ChangeVisualState call inside the base
            // reaches all of them.
            base.OnApplyTemplate();

        }


    }
}
