/*
 * Runs double-valued WPF animations and supplies two custom easing curves whose math comes from
 * the core Easing class. Spring sets the animation length to the spring's settle time, then gives
 * SpringEase the same response and damping, so the ease can turn normalized time back into
 * seconds. Both ease classes set EaseIn, so WPF passes normalized time straight to EaseInCore.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Priritro.Core.Motion;

namespace Priritro.App.UI;

/// <summary>Animation through WPF's animation system. Easing values come
/// from Priritro.Core.Motion.</summary>
public static class Motion
{
    /// <summary>The user's "Show animations in Windows" setting.</summary>
    public static bool Reduced => !SystemParameters.ClientAreaAnimation;

    public static void Animate(IAnimatable target, DependencyProperty property,
        double from, double to, double seconds, IEasingFunction? ease, double delay = 0)
    {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            EasingFunction = ease,
            BeginTime = TimeSpan.FromSeconds(delay),
            FillBehavior = FillBehavior.HoldEnd,
        };
        // Starting a new animation on the same property replaces the running one, because
        // BeginAnimation uses its default snapshot-and-replace handoff.
        target.BeginAnimation(property, animation);
    }

    public static void Spring(IAnimatable target, DependencyProperty property,
        double from, double to, double response, double damping, double delay = 0)
        => Animate(target, property, from, to,
            Easing.SpringSettleTime(response, damping), new SpringEase(response, damping), delay);
}

public sealed class SpringEase : EasingFunctionBase
{
    private readonly double _response;
    private readonly double _damping;
    private readonly double _duration;

    public SpringEase() : this(0.55, 0.825) { }

    public SpringEase(double response, double damping)
    {
        _response = response;
        _damping = damping;
        // This must equal the duration that Spring passes to Animate, since EaseInCore turns 0–1
        // into seconds by multiplying by it.
        _duration = Easing.SpringSettleTime(response, damping);
        EasingMode = EasingMode.EaseIn;
    }

    protected override double EaseInCore(double normalizedTime)
        => Easing.Spring(_response, _damping, normalizedTime * _duration);

    /// <summary>
    /// Freezable cloning builds the copy here, and the parameters are plain fields rather than
    /// dependency properties, so they must be passed on or the clone would lose them.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new SpringEase(_response, _damping);
}

public sealed class BezierEase : EasingFunctionBase
{
    private readonly double _x1, _y1, _x2, _y2;

    /// <summary>CSS ease-in-out.</summary>
    public static BezierEase InOut => new(0.42, 0, 0.58, 1);

    /// <summary>CSS ease-out.</summary>
    public static BezierEase Out => new(0, 0, 0.58, 1);

    public BezierEase() : this(0.42, 0, 0.58, 1) { }

    public BezierEase(double x1, double y1, double x2, double y2)
    {
        _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
        EasingMode = EasingMode.EaseIn;
    }

    protected override double EaseInCore(double normalizedTime)
        => Easing.CubicBezier(_x1, _y1, _x2, _y2, normalizedTime);

    protected override Freezable CreateInstanceCore() => new BezierEase(_x1, _y1, _x2, _y2);
}
