/*
 * AlmostEqual allows a difference of up to 1e-15 times the larger magnitude, so 1.0 and 1.0+1e-16
 * match; ReallyEqual uses exact ==.
 */
using System;

namespace midafen
{
    public static class MathsHelper
    {
        public static bool AlmostEqual(double x, double y)
        {
            double epsilon = Math.Max(Math.Abs(x), Math.Abs(y)) * 1E-15;
            return Math.Abs(x - y) <= epsilon;
        }

        public static bool ReallyEqual(double x, double y)
        {
            return x == y;
        }

    }
}
