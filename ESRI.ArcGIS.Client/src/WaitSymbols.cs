/*
 * Renders legend symbols to images asynchronously and runs one callback when every requested image
 * has arrived or a five-second timer expires. Add queues a symbol and starts its rendering, and
 * Wait registers the callback. Whichever comes first, the last asynchronous result or the timer
 * tick, invokes the callback and clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using ESRI.ArcGIS.Client.Symbols;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client
{
    class WaitSymbols
    {
        private const int timeOut = 5; //5s

        /// <summary>
        /// Pairs still waiting for their image; each asynchronous completion removes its own pair.
        /// </summary>
        readonly List<KeyValuePair<LegendSymbol, LegendItemInfo>> _waitedSnapshots = new List<KeyValuePair<LegendSymbol, LegendItemInfo>>();

        Action _callback;

        public void Add(LegendItemInfo legendItemInfo, Symbol symbol)
        {
            KeyValuePair<LegendSymbol, LegendItemInfo> itemToWait;
            LegendSymbol legendSymbol = new LegendSymbol(symbol);
            itemToWait = new KeyValuePair<LegendSymbol, LegendItemInfo>(legendSymbol, legendItemInfo);
            _waitedSnapshots.Add(itemToWait);
            legendSymbol.ToImageSource(imageSource =>
                                           {
                                               itemToWait.Value.ImageSource = imageSource;
                                               // The callback fires only when this removal empties
                                               // the list after Wait has stored a callback; before
                                               // Wait, completions just shrink the list.
                                               _waitedSnapshots.Remove(itemToWait);

                                               if (_waitedSnapshots.Count == 0 && _callback != null)
                                               {
                                                   _callback();
                                                   _callback = null;
                                               }
                                           });
        }

        public void Wait(Action callback)
        {
            // With nothing pending, the callback runs at once and no timer is started.
            if (_waitedSnapshots.Count == 0)
            {
                callback();
                return;
            }
            _callback = callback;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Tick += timer_Tick;
            timer.Interval = TimeSpan.FromSeconds(timeOut);
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Tick -= timer_Tick;
                timer.Stop();
            }
            if (_callback != null)
            {
                // Items still pending at timeout are rendered through the ToImageSource overload
                // without a callback before the callback runs; if every item finished earlier,
                // _callback is already null and the tick only stops the timer.
                foreach (KeyValuePair<LegendSymbol, LegendItemInfo> itemToWait in _waitedSnapshots)
                {
                    itemToWait.Value.ImageSource = itemToWait.Key.ToImageSource();
                }
                _callback();
                _callback = null;
                _waitedSnapshots.Clear();
            }
        }
    }
}
