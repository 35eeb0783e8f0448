using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Priritro.App.Services;
using Priritro.App.UI.Sheets;
using Priritro.Core.Settings;
using Priritro.Core.Sync;

namespace Priritro.App.UI;

/// <summary>The window's state between page builds, and the small helpers the pages share.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>Inset of a group's rows and of the section titles.</summary>
    const double RowPadding = 10;

    /// <summary>Height of a group row without its content.</summary>
    const double RowMinHeight = 40;

    /// <summary>Space above every section title but the first.</summary>
    const double HeaderGap = 20;

    private readonly VaultSession _vault;

    /// <summary>The settings being edited, written back by Flush.</summary>
    private AppSettings _settings;

    /// <summary>The tab shown last: the next window reopens on it.</summary>
    private static Section _lastSection;

    /// <summary>Number of the current page build.</summary>
    private int _generation;

    /// <summary>Set while Show checks the tab buttons itself.</summary>
    private bool _switching;

    private ShortcutAction? _recording;
    private string? _shortcutMessage;
    private bool _shortcutKeysHooked;

    private SyncController? _sync;
    private Action? _syncChanged;
    private Action? _licenseChanged;
    private SheetContent? _lastSyncSheet;
    private bool _syncSheetOpen;
    private string? _revealError;

    /// <summary>The note under the vault buttons of the General page.</summary>
    private TextBlock? _vaultInfo;

    /// <summary>Typed text waits for the save timer.</summary>
    private void SaveSoon() => Changed();

    /// <summary>What a switch changes is saved at once.</summary>
    private SettingsWindow SettingsStore => this;

    private void Save(AppSettings settings)
    {
        _settings = settings;
        Flush();
    }

    /// <summary>Rebuilds the Editor page from the current settings, keeping its scroll.</summary>
    private void BuildForm() => Show(Section.Editor, keepScroll: true);

    /// <summary>Waits for a sync run started from the page, then shows its outcome.</summary>
    private async Task CompleteSyncAsync(Task run, CancellationTokenSource progress)
    {
        try
        {
            await run;
        }
        finally
        {
            progress.Dispose();
            RefreshSyncPage();
        }
    }

    /// <summary>Test path: opens a component's licence on the Credits page.</summary>
    private void DebugExpand(string name) => _components[name].IsChecked = true;
}
