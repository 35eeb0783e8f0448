using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Priritro.Core.News;
using Timer = System.Threading.Timer;

namespace Priritro.App.UI;

/// <summary>
/// Service unique des nouvelles.
///
/// Pourquoi un singleton : les nouvelles sont visibles à deux endroits
/// (fenêtre de démarrage ET page de démarrage de la fenêtre principale).
/// Les deux doivent parler le même client : même cache,
/// même timer, pas de double requête. Cette classe est
/// aussi l'unique lecteur du réglage <c>NewsEnabled</c>.
///
/// Rafraîchissement : toutes les 15 minutes si le réglage est
/// actif. Le timer ici sert à déclencher <c>RefreshIfDueAsync</c>.
/// </summary>
public sealed class NewsService
{
    public static NewsService Shared { get; } = new();

    private NewsClient? _client;
    private Timer? _timer;
    /// <summary>
    /// Volatile because the timer callback and pool tasks read it off the calling thread.
    /// </summary>
    private volatile bool _enabled = true;

    public NewsClient Client => _client ??= new NewsClient(AppInfo.Version, null, null, null, null);

    /// <summary>Déclenchée quand des nouvelles arrivent (nouveau fetch
    /// ou clear). Les vues doivent raffraîchir leur rendu depuis
    /// <see cref="Items"/>.</summary>
    public event Action? Changed;

    /// <summary>Le réglage utilisateur. Si false, <see cref="Items"/>
    /// renvoie vide sans toucher au réseau (opt-out).</summary>
    public bool Enabled => _enabled;

    /// <summary>Élément affichable (vide si désactivé).</summary>
    public IReadOnlyList<NewsItem> Items => _enabled ? Client.Items : Array.Empty<NewsItem>();

    /// <summary>Appelé au démarrage : branche le client, lit le réglage,
    /// lance le timer.</summary>
    public void Start(bool enabled)
    {
        // S'abonner AVANT de lancer le rafraîchissement : sinon un
        // résultat très rapide (cache local) serait perdu.
        Client.Changed -= OnClientChanged;
        // Removing first keeps a single subscription when Start is called more than once.
        Client.Changed += OnClientChanged;

        SetEnabled(enabled);

        // Created once; the first tick comes fifteen minutes later since SetEnabled has already
        // refreshed. Ticks while disabled return early in Refresh.
        _timer ??= new Timer(_ => Refresh(), null, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
    }

    /// <summary>Met à jour le réglage en live (toggle Options). Effet
    /// immédiat sur l'affichage ; démarre un fetch si on passe à vrai.</summary>
    public void SetEnabled(bool enabled)
    {
        // Read before assigning: Changed fires only on a real switch, but enabling again still
        // requests a refresh.
        bool changed = _enabled != enabled;
        _enabled = enabled;
        if (enabled)
        {
            Refresh();
        }
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    private void Refresh()
    {
        if (!_enabled)
        {
            return;
        }

        // The client call runs off the caller's thread; its exceptions are logged here, not
        // rethrown.
        _ = Task.Run(async () =>
        {
            try
            {
                bool updated = await Client.RefreshIfDueAsync().ConfigureAwait(false);
                Log(updated ? $"nouvelles reçues : {Client.Items.Count}" : "nouvelles : rien de neuf");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log("nouvelles : " + ex.GetType().Name);
            }
        });
    }

    private void OnClientChanged() => Changed?.Invoke();

    private static void Log(string text)
    {
    }
}
