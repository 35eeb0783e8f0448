namespace Priritro.Core.Ssh;

/// <summary>Compte les sondes consécutives restées sans réponse d'une connexion.</summary>
public sealed class LivenessTracker(int maxMissed)
{
    private int _missed;

    /// <summary>Sondes sans réponse tolérées ; la suivante déclare la connexion perdue.</summary>
    public int MaxMissed { get; } = maxMissed;

    /// <summary>Sondes consécutives sans réponse.</summary>
    public int Missed => Volatile.Read(ref _missed);

    /// <summary>Une réponse remet le compte à zéro.</summary>
    public void Answered() => Interlocked.Exchange(ref _missed, 0);

    /// <summary>Compte une sonde sans réponse : true quand il y en a plus que les tolérées.</summary>
    public bool NoAnswer() => Interlocked.Increment(ref _missed) > MaxMissed;
}
