/*
 * Turns the system's network address and availability change events into a single subscription:
 * either event calls the same handler, and disposing the returned object detaches both.
 */
using System.Net.NetworkInformation;

namespace Priritro.Core.Ssh;

/// <summary>Signale les changements de réseau (adresse, disponibilité).</summary>
public interface INetworkEvents
{
    /// <summary>Abonne <paramref name="handler"/> ; le désabonne à la libération du résultat.</summary>
    IDisposable Subscribe(Action handler);
}

/// <summary>Les changements de réseau du système.</summary>
public sealed class SystemNetworkEvents : INetworkEvents
{
    public static SystemNetworkEvents Instance { get; } = new();

    private SystemNetworkEvents() { }

    public IDisposable Subscribe(Action handler)
    {
        // Both delegates are kept in locals so the exact same instances can be removed on dispose;
        // a fresh lambda would not match and would stay attached.
        NetworkAddressChangedEventHandler address = (_, _) => handler();
        NetworkAvailabilityChangedEventHandler availability = (_, _) => handler();
        NetworkChange.NetworkAddressChanged += address;
        NetworkChange.NetworkAvailabilityChanged += availability;
        return new Subscription(() =>
        {
            NetworkChange.NetworkAddressChanged -= address;
            NetworkChange.NetworkAvailabilityChanged -= availability;
        });
    }

    private sealed class Subscription(Action undo) : IDisposable
    {
        private Action? _undo = undo;
        /// <summary>
        /// Exchange clears the undo action before running it, so a second or concurrent Dispose
        /// finds null and detaches nothing twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
    }
}
