namespace Priritro.Core.Motion;

/// <summary>
/// Mathématiques pures des animations.
/// </summary>
public static class Easing
{
    /// <summary>
    /// The control points are the CSS ease-in-out values. EaseOut below uses the CSS ease-out
    /// values.
    /// </summary>
    public static double EaseInOut(double t)
        => CubicBezier(0.42, 0, 0.58, 1, t);

    public static double EaseOut(double t)
        => CubicBezier(0, 0, 0.58, 1, t);

    /// <summary>
    /// Réponse d'une courbe de Bézier cubique dont les extrémités sont fixées à
    /// (0, 0) et (1, 1) et dont x1, y1, x2, y2 sont les points de contrôle.
    /// </summary>
    public static double CubicBezier(double x1, double y1, double x2, double y2, double t)
    {
        // This is the Bézier coordinate with endpoints 0 and 1 written as a cubic in s, and Slope
        // is its derivative.
        double Curve(double u, double v, double s)
            => ((1 + 3 * u - 3 * v) * s + (3 * v - 6 * u)) * s * s + 3 * u * s;

        double Slope(double u, double v, double s)
            => 3 * (1 + 3 * u - 3 * v) * s * s + 2 * (3 * v - 6 * u) * s + 3 * u;

        // NaN and values at or below 0 give 0, and values at or above 1 give 1, so the endpoints
        // are exact.
        if (double.IsNaN(t) || t <= 0) return 0;
        if (t >= 1) return 1;

        // Résolution de x(s) = t, d'abord par Newton, puis par dichotomie.
        var s = t;

        // Newton's method starts at s = t and runs at most 8 steps. It stops before dividing by a
        // near-zero slope. Bisection then restarts from s = t over [0, 1], which relies on x(s)
        // increasing.
        for (var i = 0; i < 8; i++)
        {
            var error = Curve(x1, x2, s) - t;
            if (Math.Abs(error) < 1e-7) return Curve(y1, y2, s);

            var slope = Slope(x1, x2, s);
            if (Math.Abs(slope) < 1e-6) break;

            s -= error / slope;
        }

        double lo = 0, hi = 1;
        s = t;

        for (var i = 0; i < 40; i++)
        {
            var value = Curve(x1, x2, s);
            if (Math.Abs(value - t) < 1e-7) break;

            if (value < t) lo = s; else hi = s;

            s = (lo + hi) / 2;
        }

        return Curve(y1, y2, s);
    }

    /// <summary>
    /// Ressort amorti : la valeur part de 0 et cible 1. La fraction
    /// d'amortissement décide du rebond, 0 étant sans amortissement.
    /// </summary>
    public static double Spring(double response, double dampingFraction, double seconds)
    {
        if (double.IsNaN(seconds) || seconds <= 0) return 0;

        // With response 0.5, omega = 2π / 0.5 ≈ 12.57 rad/s.
        var omega = 2 * Math.PI / response;
        var zeta = Math.Clamp(dampingFraction, 0, 1);

        // At zeta = 1 the spring is critically damped and never passes 1. Below 1 it overshoots
        // and oscillates around 1.
        if (zeta >= 1)
            return 1 - Math.Exp(-omega * seconds) * (1 + omega * seconds);

        var damped = omega * Math.Sqrt(1 - zeta * zeta);
        var envelope = Math.Exp(-zeta * omega * seconds);

        return 1 - envelope
            * (Math.Cos(damped * seconds) + zeta * omega / damped * Math.Sin(damped * seconds));
    }

    /// <summary>Temps d'atterrissage à 0,1 % de la valeur cible.</summary>
    public static double SpringSettleTime(double response, double dampingFraction)
    {
        var omega = 2 * Math.PI / response;
        // Zeta is floored at 0.05 so an undamped spring still gets a finite time. ln(1000) /
        // (zeta·omega) is when the envelope e^(−zeta·omega·t) falls to 0.001. For example,
        // response 0.5 with damping 1 gives 6.91 / 12.57 ≈ 0.55 s.
        var zeta = Math.Clamp(dampingFraction, 0.05, 1);

        return Math.Log(1000) / (zeta * omega);
    }

    /// <summary>
    /// Avancement linéaire d'une phase de durée donnée. Une durée nulle bascule
    /// en un instant au démarrage de la phase.
    /// </summary>
    public static double Phase(double seconds, double start, double duration)
    {
        // A zero or negative duration makes the phase a step at start.
        if (duration <= 0) return seconds >= start ? 1 : 0;

        return Math.Clamp((seconds - start) / duration, 0, 1);
    }
}
