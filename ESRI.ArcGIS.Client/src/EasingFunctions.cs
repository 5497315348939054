/*
 * Maps a normalized animation time, from 0 to 1, to eased progress. A subclass supplies only the
 * ease-in curve, and the base class mirrors it to get ease-out and ease-in-out.
 */
using System;
using System.Windows.Media.Animation;

namespace ESRI.ArcGIS.Client
{
    internal abstract class EasingFunctionBase
    {
        public EasingMode EasingMode { get; set; }

        protected abstract double EaseInCore(double normalizedTime);

        public double Ease(double normalizedTime)
        {
            switch (EasingMode)
            {
                case EasingMode.EaseOut:
                    return 1.0 - EaseInCore(1.0 - normalizedTime);
                case EasingMode.EaseIn:
                    return EaseInCore(normalizedTime);
                case EasingMode.EaseInOut:
                    // Each half uses the ease-in curve scaled to half the range. With the quartic
                    // curve, 0.25 gives 0.5^4/2 = 0.03125, and 0.75 gives 1 - 0.03125 = 0.96875.
                    return normalizedTime < 0.5 ?
                        (EaseInCore(normalizedTime * 2)) / 2 :
                        ((1 - EaseInCore(2 - normalizedTime * 2)) / 2 + 0.5);
            }
            return normalizedTime;
        }
    }

    internal class QuarticEase : EasingFunctionBase
    {
        protected override double EaseInCore(double normalizedTime)
        {
            return Math.Pow(normalizedTime, 4);
        }
    }
}
