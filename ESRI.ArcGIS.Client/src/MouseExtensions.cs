/*
 * Detects double clicks on a Graphic by timing successive left-button presses, keeping per-element
 * state in three attached properties: the pending timer, the first press position and the handler
 * list. A first press starts a timer; a second press before it ticks and close enough calls every
 * handler, while a tick clears the state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ESRI.ArcGIS.Client
{
    internal static class MouseExtensions
    {
        private static readonly DependencyProperty DoubleClickTimerProperty
            = DependencyProperty.RegisterAttached("DoubleClickTimer", typeof(DispatcherTimer), typeof(UIElement), null);

        private static readonly DependencyProperty DoubleClickHandlersProperty
            = DependencyProperty.RegisterAttached("DoubleClickHandlers", typeof(List<MouseButtonEventHandler>), typeof(UIElement), null);

        private static readonly DependencyProperty DoubleClickPositionProperty
            = DependencyProperty.RegisterAttached("DoubleClickPosition", typeof(Point), typeof(UIElement), null);

        /// <summary>
        /// Mouse window in milliseconds; the second press must arrive before the timer started by
        /// the first ticks.
        /// </summary>
        private const int doubleClickInterval = 200;

        /// <summary>
        /// Stylus taps get a longer window and a wider tolerance than mouse presses, which must
        /// land less than 1 pixel apart.
        /// </summary>
        private const int StylusDoubleTapSpeed = 500;
        private const double StylusDoubleTapTolerance = 10.0;

        public static void AddDoubleClick(this Graphic element, MouseButtonEventHandler handler)
        {
            // The press handler is subscribed at most once, however many handlers are added.
            // It stays attached while any double-click handler remains.
            element.MouseLeftButtonDown -= element_MouseLeftButtonDown;
            element.MouseLeftButtonDown += element_MouseLeftButtonDown;

            var list = element.GetValue(DoubleClickHandlersProperty) as List<MouseButtonEventHandler>;
            if (list == null)
            {
                list = new List<MouseButtonEventHandler>();
                element.SetValue(DoubleClickHandlersProperty, list);
            }

            list.Add(handler);
        }

        public static void RemoveDoubleClick(this Graphic element, MouseButtonEventHandler handler)
        {
            // Resubscribed below only while handlers remain, so removing the last handler detaches
            // the press handler; with no list it stays detached.
            element.MouseLeftButtonDown -= element_MouseLeftButtonDown;

            var list = element.GetValue(DoubleClickHandlersProperty) as List<MouseButtonEventHandler>;
            if (list != null)
            {
                list.Remove(handler);

                if (list.Count == 0)
                    element.ClearValue(DoubleClickHandlersProperty);
                else
                    element.MouseLeftButtonDown += element_MouseLeftButtonDown;
            }
        }

        private static void element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(null);

            // The comparison below is strict, so a mouse press moved exactly 1 pixel on either
            // axis does not count as a double click.
            double distance = 1;
            double interval = doubleClickInterval;
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
            {
                distance = StylusDoubleTapTolerance;
                interval = StylusDoubleTapSpeed;
            }

            var element = sender as Graphic;
            var timer = element.GetValue(DoubleClickTimerProperty) as DispatcherTimer;
            // A live timer means this is a second press within the interval; its stored state is
            // consumed whether or not the positions match.
            if (timer != null)
            {
                timer.Stop();
                var oldPos = (Point)element.GetValue(DoubleClickPositionProperty);

                element.ClearValue(DoubleClickTimerProperty);
                element.ClearValue(DoubleClickPositionProperty);

                // Compare the pixel-distance of the two mouse clicks to determine if it should count as a double click
                if ((Math.Abs(oldPos.X - pos.X) < distance) && (Math.Abs(oldPos.Y - pos.Y) < distance))
                {
                    var handlers = element.GetValue(DoubleClickHandlersProperty) as List<MouseButtonEventHandler>;
                    if (handlers != null)
                    {
                        foreach (var handler in handlers)
                        {
                            handler(sender, e);
                        }
                    }
                    // Skipping the new timer makes a third press the first of a new pair.
                    return;
                }
            }

            // Reached on a first press, or on a second press too far away, which then becomes the
            // new first press.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(interval);
            timer.Tick += (s, args) =>
            {
                (s as DispatcherTimer).Stop();
                element.ClearValue(DoubleClickTimerProperty);
                element.ClearValue(DoubleClickPositionProperty);
            };

            element.SetValue(DoubleClickTimerProperty, timer);
            element.SetValue(DoubleClickPositionProperty, pos);
            timer.Start();
        }
    }
}
