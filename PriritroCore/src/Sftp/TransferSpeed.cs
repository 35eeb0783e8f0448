using System.Linq;

namespace Priritro.Core.Sftp;

/// <summary>
/// <para>Échantillonneur de vitesse deux points, sans état partagé : chaque
/// <see cref="TransferItem"/> en possède un, alimenté par le tic de la file.</para>
/// <para>Le débit est exprimé en octets transférés par seconde.</para>
/// </summary>
public sealed class TransferSpeed
{
    /// <summary>Fenêtre de lissage : plus courte, le compteur tremblerait avec le réseau.</summary>
    public const long WindowMilliseconds = 4000;

    /// <summary>Intervalle minimal entre deux points de mesure.</summary>
    public const long MinimumSpanMilliseconds = 400;

    private readonly System.Collections.Generic.Queue<(long Time, ulong Bytes)> _samples = new();
    /// <summary>
    /// MinValue makes the first sample always accepted. A sample at the same instant as the last
    /// one is also accepted.
    /// </summary>
    private long _lastTime = long.MinValue;
    private double _rate;

    /// <summary>Débit lissé, en octets par seconde.</summary>
    public double BytesPerSecond => _rate;

    /// <summary>
    /// Enregistre le total transféré à l'instant <paramref name="nowMilliseconds"/>.
    /// Un instant antérieur au dernier point est ignoré ; tant que l'écart avec le plus
    /// ancien point reste sous l'intervalle minimal, le débit n'est pas recalculé :
    /// deux points trop proches donneraient un débit aberrant.
    /// </summary>
    public void Sample(ulong bytes, long nowMilliseconds)
    {
        if (nowMilliseconds < _lastTime) return;

        _lastTime = nowMilliseconds;
        _samples.Enqueue((nowMilliseconds, bytes));
        // Les points les plus anciens sont retirés tant que le suivant couvre déjà
        // la fenêtre : la file ne grossit pas sans fin.
        while (_samples.Count > 2 && _samples.ElementAt(1).Time <= nowMilliseconds - WindowMilliseconds)
            _samples.Dequeue();

        var oldest = _samples.Peek();
        var span = nowMilliseconds - oldest.Time;
        if (span < MinimumSpanMilliseconds)
        {
            // With a single point there is no span yet, so the rate is 0. Otherwise the previous
            // rate stays displayed.
            if (_samples.Count == 1) _rate = 0;
            return;
        }
        // A total lower than the oldest point gives 0 instead of a negative rate. Example:
        // 2,000,000 bytes over 1000 ms gives 2,000,000 B/s.
        _rate = bytes >= oldest.Bytes ? (bytes - oldest.Bytes) * 1000.0 / span : 0;
    }

    /// <summary>
    /// Temps restant pour le solde donné, déduit du débit lissé ;
    /// <see langword="null"/> tant qu'il est trop faible —
    /// jamais de durée infinie affichée.
    /// </summary>
    public System.TimeSpan? Remaining(ulong remainingBytes)
    {
        const double minimumBytesPerSecond = 1.0;
        // Plafond visuel : 99 h.
        const double cap = 99 * 3600.0;

        if (_rate < minimumBytesPerSecond) return null;
        // Example: 10,000,000 bytes at 1,000,000 B/s gives 10 s. The cap is 356,400 s.
        return System.TimeSpan.FromSeconds(System.Math.Min(remainingBytes / _rate, cap));
    }
}
