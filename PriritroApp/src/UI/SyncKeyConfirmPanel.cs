using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sync;

namespace Priritro.App.UI;

/// <summary>
/// L'étape qui montre une nouvelle clé de synchronisation une seule fois (carte QR et groupes,
/// copie, impression), puis demande d'en retaper un groupe tiré au hasard : le bouton final ne
/// s'active que lorsque ce groupe est recopié, preuve que la clé a été notée.
/// </summary>
public sealed class SyncKeyConfirmPanel : StackPanel
{
    private readonly TextBlock _error;
    private bool _busy;

    /// <summary>Le groupe de quatre signes à recopier.</summary>
    public string ExpectedGroup { get; }

    /// <summary>Le champ où le groupe est recopié.</summary>
    public TextBox Typed { get; }

    public Button FinishButton { get; }
    public Button CancelButton { get; }

    public event Action? FinishRequested;
    public event Action? CancelRequested;

    public SyncKeyConfirmPanel(Window? owner, SyncKeyMaterial key, string title, string note, string finishLabel)
    {
        int index = SyncKeyCode.ConfirmationGroupIndex();
        ExpectedGroup = SyncKeyCode.Groups(key.Secret)[index];

        Children.Add(SyncSheetParts.Title(title));
        Children.Add(SyncSheetParts.Note(note));
        var card = SyncKeyViews.Card(key.Secret);
        card.Margin = new Thickness(0, 14, 0, 0);
        Children.Add(card);

        var copy = SheetParts.Button(L.T("Copier dans mon gestionnaire de mots de passe"), "doc.on.doc", "SyncKeyCopy");
        copy.Click += (_, _) => SyncKeyViews.Copy(key.Secret);
        var print = SheetParts.Button(L.T("Imprimer…"), "printer", "SyncKeyPrint");
        print.Click += (_, _) => SyncKeyViews.Print(owner ?? Window.GetWindow(this), key.Secret);
        var tools = SyncSheetParts.ButtonRow(copy, print);
        tools.HorizontalAlignment = HorizontalAlignment.Left;
        tools.Margin = new Thickness(0, 10, 0, 0);
        Children.Add(tools);

        Children.Add(SyncSheetParts.Note(L.F("Pour vérifier, recopiez le groupe n° %lld de la clé :", index + 1), 14, SheetParts.Label));
        Typed = SyncSheetParts.KeyField("SyncKeyConfirm");
        Typed.MaxLength = ExpectedGroup.Length + 2;
        Children.Add(Typed);
        _error = SyncSheetParts.Error(null);
        Children.Add(_error);

        CancelButton = SheetParts.Button(L.T("Annuler"), null, "SyncKeyCancel");
        CancelButton.Click += (_, _) => CancelRequested?.Invoke();
        FinishButton = SheetParts.Button(finishLabel, null, "SyncKeyFinish", primary: true);
        FinishButton.Click += (_, _) => { if (Matches) FinishRequested?.Invoke(); };
        Children.Add(SyncSheetParts.ButtonRow(CancelButton, FinishButton));

        Typed.TextChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>Le message d'erreur sous le champ ; null l'efface.</summary>
    public string? Error
    {
        get => _error.Text.Length == 0 ? null : _error.Text;
        set => SyncSheetParts.ShowError(_error, value);
    }

    /// <summary>Pendant l'envoi, rien ne se modifie ni ne se relance.</summary>
    public bool Busy
    {
        get => _busy;
        set { _busy = value; Typed.IsReadOnly = value; Refresh(); }
    }

    // Case and surrounding spaces do not count, and the code's look-alike letters (I, L, O) are read as digits.
    private bool Matches => Normalized(Typed.Text) == ExpectedGroup;

    private static string Normalized(string text) => text.Trim().ToUpperInvariant()
        .Replace('I', '1').Replace('L', '1').Replace('O', '0');

    private void Refresh() => FinishButton.IsEnabled = !_busy && Matches;
}
