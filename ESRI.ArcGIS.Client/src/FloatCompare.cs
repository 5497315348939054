using System;

namespace ESRI.ArcGIS.Client
{
    internal static class FloatCompare 
    {
        public static bool Compare(this double a, double b)
        {
            // Tolerance grows with the integer part of |a|: for a = 2.5 it is 3e-16 * 2, so values
            // nearer than 6e-16 compare equal.
            double aa = 3e-16 * Math.Ceiling(Math.Floor(Math.Abs(a)) + double.Epsilon);
            return (Math.Abs(a - b) < aa);
        }
    }
}
