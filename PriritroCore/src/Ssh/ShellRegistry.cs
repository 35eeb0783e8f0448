namespace Priritro.Core.Ssh;

using Priritro.Core.Terminal;

/// <summary>Quel shell une session ouvre parmi ceux qui tournent déjà.</summary>
public sealed class ShellRegistry
{
    private readonly object _lock = new();
    private readonly List<Entry> _entries = [];
    private long _sequence;

    /// <summary>Shells encore ouverts.</summary>
    public int OpenCount
    {
        get
        {
            lock (_lock)
            {
                return _entries.Count(e => e.Open);
            }
        }
    }

    /// <summary>Enregistre un shell ; il quitte le registre dès que le jeton est annulé.</summary>
    public void Add(object owner, object connection, CancellationToken closed)
    {
        Entry entry;
        lock (_lock)
        {
            // Incremented under the lock, so each shell gets a unique, rising number that fixes
            // its tab order.
            entry = new Entry(owner, connection, ++_sequence);
            _entries.Add(entry);
        }

        // A token cancelled before registration leaves no open entry behind.
        if (closed.IsCancellationRequested)
        {
            Remove();
            return;
        }

        closed.Register(Remove);

        void Remove()
        {
            // Open is cleared before taking the lock, so OpenCount stops counting the shell even
            // while removal waits.
            entry.Open = false;
            lock (_lock)
            {
                _entries.Remove(entry);
            }
        }
    }

    /// <summary>Où se place l'onglet : à la suite des shells de sa connexion, dans l'ordre d'ouverture.</summary>
    public ShellPosition? PositionOf(object owner, object connection)
    {
        lock (_lock)
        {
            // The latest registration of an owner wins; owner and connection compare by reference.
            Entry mine = _entries.LastOrDefault(e => e.Owner == owner);
            if (mine is null || connection is null || mine.Connection != connection)
            {
                return null;
            }

            List<Entry> same = _entries.Where(e => e.Connection == connection).ToList();
            // Shells of this connection opened earlier, then all of them: the second of three
            // gives (1, 3).
            return new(same.Count(e => e.Sequence < mine.Sequence), same.Count);
        }
    }

    private sealed class Entry(object owner, object connection, long sequence)
    {
        public readonly object Owner = owner;
        public readonly object Connection = connection;
        public readonly long Sequence = sequence;
        public volatile bool Open = true;
    }
}
