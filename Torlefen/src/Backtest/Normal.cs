namespace Torlefen.Backtest;

/// <summary>
/// The standard normal distribution's cumulative distribution and quantile, for the
/// deflated Sharpe ratio: rational approximations, the quantile refined by one Halley step.
/// </summary>
public static class Normal
{
    /// <summary>Φ(x) = P(X ≤ x) for the standard normal.</summary>
    public static double Cdf(double x)
    {
        // The tail probability P(X > |x|) by a rational approximation, with a continued
        // fraction far out.
        double z = Math.Abs(x);
        double erfc;
        // Past 37 the tail is taken as exactly zero.
        if (z > 37)
        {
            erfc = 0.0;
        }
        else if (z < 7.07106781186547)
        {
            double[] n = [0.0352624965998911, 0.700383064443688, 6.37396220353165,
                33.912866078383, 112.079291497871, 221.213596169931, 220.206867912376];
            double[] d = [0.0883883476483184, 1.75566716318264, 16.064177579207,
                86.7807322029461, 296.564248779674, 637.333633378831, 793.826512519948, 440.413735824752];
            erfc = Math.Exp(-z * z / 2) * Horner(n, z) / Horner(d, z);
        }
        else
        {
            // The continued fraction is evaluated from the innermost term outward.
            double t = z + 0.65;
            t = z + 4 / t;
            t = z + 3 / t;
            t = z + 2 / t;
            t = z + 1 / t;
            erfc = Math.Exp(-z * z / 2) / t / 2.506628274631;
        }

        // By symmetry, positive x takes the complement of the tail. At x = 0 the rational part is
        // 0.5, so Cdf(0) is 0.5.
        return x > 0 ? 1 - erfc : erfc;
    }

    /// <summary>Φ⁻¹(p) by a piecewise rational approximation (double precision).</summary>
    public static double Quantile(double p)
    {
        // Probabilities at or beyond 0 and 1 map to the infinities. NaN falls through to the upper
        // branch and returns NaN.
        if (p <= 0) return double.NegativeInfinity;
        if (p >= 1) return double.PositiveInfinity;
        double[] a = [-39.69683028665376, 220.9460984245205, -275.9285104469687,
            138.357751867269, -30.66479806614716, 2.506628277459239];
        double[] b = [-54.47609879822406, 161.5858368580409, -155.6989798598866,
            66.80131188771972, -13.28068155288572, 1];
        double[] c = [-0.007784894002430293, -0.3223964580411365, -2.400758277161838,
            -2.549732539343734, 4.374664141464968, 2.938163982698783];
        double[] d = [0.007784695709041462, 0.3224671290700398, 2.445134137142996,
            3.754408661907416, 1];

        double q;
        // Below 0.02425 the lower tail uses its own form. The upper tail mirrors it with the sign
        // flipped.
        if (p < 0.02425)
        {
            double t = Math.Sqrt(-2 * Math.Log(p));
            q = Horner(c, t) / Horner(d, t);
        }
        else if (p <= 0.97575)
        {
            double t = p - 0.5, t2 = t * t;
            q = Horner(a, t2) * t / Horner(b, t2);
        }
        else
        {
            double t = Math.Sqrt(-2 * Math.Log(1 - p));
            q = -Horner(c, t) / Horner(d, t);
        }

        // One Halley step toward the true root sharpens the rational approximation.
        double e = Cdf(q) - p;
        // u is the error divided by the normal density at q. The step then corrects q by Halley's
        // formula.
        double u = e * Math.Sqrt(2 * Math.PI) * Math.Exp(q * q / 2);
        return q - u / (1 + q * u / 2);
    }

    private static double Horner(double[] coefficients, double x)
    {
        double value = 0;
        // Coefficients run from the highest degree down.
        foreach (double c in coefficients) value = value * x + c;
        return value;
    }
}
