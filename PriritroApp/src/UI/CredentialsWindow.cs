/*
 * Shows the saved credentials from a `CredentialStore` as rows, filtered by the search box, and
 * rebuilds every row whenever the search text, the selection or the store changes. Store `Changed`
 * events are queued onto the dispatcher, and the subscription is dropped when the window closes.
 * Clicks, buttons and context menus set `_selected` and then call `EditAsync`, `DeleteAsync`,
 * `CopyUser` or `CopyPassword`. A password is copied only after `CredentialAccess` authorizes it.
 * It is decoded into a pinned char array that is zeroed once `SecretClipboard` has it. Two static
 * helpers turn a `PasswordBox` into a UTF-8 `SecretBuffer` and generate random passwords.
 */
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Vault;

namespace Priritro.App.UI;
/// <summary>
/// La feuille du gestionnaire de mots de passe — couche fine : le carnet est `CredentialStore`,
/// l'édition `CredentialEditor`, la confirmation `SheetAlert`, le presse-papiers `SecretClipboard`.
/// </summary>
public partial class CredentialsWindow : SheetContent
{
   private readonly CredentialStore _store;
   private readonly Button _add, _edit, _delete;
   /// <summary>
   /// Id of the highlighted row, or null. `Refresh` clears it once the store no longer returns that
   /// credential.
   /// </summary>
   private Guid? _selected;
   /// <summary>
   /// One timer at a time: each notice replaces it, so only the latest message is cleared on
   /// schedule.
   /// </summary>
   private DispatcherTimer? _noticeTimer;

   public CredentialsWindow(Window owner, CredentialStore store)
   {
      Owner = owner;
      _store = store;
      InitializeComponent();
      SheetSize = SheetSizes.Credentials;
      Title = L.T("Gestionnaire de mots de passe");
      TitleText.Text = Title;
      SearchHint.Text = L.T("Rechercher");
      SearchBox.Name = "SearchBox";
      SearchBox.TextChanged += (_, _) =>
      {
         SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
         Refresh();
      };
      AutomationProperties.SetName(SearchBox, L.T("Rechercher"));
      InitialFocus = SearchBox;

      _add = SheetParts.Button(L.T("Ajouter"), "plus", "AddButton");
      _edit = SheetParts.Button(L.T("Modifier…"), null, "EditButton");
      _delete = SheetParts.Button(L.T("Supprimer…"), null, "DeleteButton");
      _add.Click += (_, _) => EditAsync(null);
      _edit.Click += (_, _) => { if (Selected is { } c) EditAsync(c); };
      _delete.Click += (_, _) => { if (Selected is { } c) DeleteAsync(c); };
      // The buttons go in at indexes 0, 1 and 2, ahead of any children `LeftButtons` already
      // holds, in the order add, edit, delete.
      var at = 0;
      foreach (var button in new[] { _add, _edit, _delete })
      {
         button.Margin = new Thickness(0, 0, 8, 0);
         LeftButtons.Children.Insert(at++, button);
      }

      CloseButton.Content = L.T("Fermer");
      CancelButton = CloseButton;
      EmptyTitle.Text = L.T("Aucun identifiant enregistré");
      EmptyText.Text = L.T("Enregistrez un utilisateur et un mot de passe une fois, puis choisissez-le dans « Paramètres de la session ». ")
                       + L.T("Le mot de passe est envoyé à l'invite de connexion SSH, Telnet ou RDP.");

      _store.Changed += OnStoreChanged;
      // Unsubscribing on `Closed` stops the store from calling `Refresh` on a closed sheet and
      // from keeping it referenced.
      Closed += (_, _) => _store.Changed -= OnStoreChanged;
      Refresh();
   }

   /// <summary>
   /// `BeginInvoke` queues `Refresh` on this window's dispatcher, whichever thread raised
   /// `Changed`.
   /// </summary>
   private void OnStoreChanged() => Dispatcher.BeginInvoke(Refresh);

   /// <summary>
   /// Looked up again on every read, so a credential removed from the store reads as null here.
   /// </summary>
   private Credential? Selected => _store.Get(_selected);

   private IEnumerable<Credential> Filtered
   {
      get
      {
         var query = SearchBox.Text.Trim();
         // An empty or whitespace-only query lists everything. Otherwise a row matches on a
         // case-insensitive substring of `Name`, `Username` or `Domain`, so "adm" matches username
         // "Admin".
         if (query.Length == 0) return _store.Credentials;
         return _store.Credentials.Where(c =>
            c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || c.Username.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || c.Domain.Contains(query, StringComparison.CurrentCultureIgnoreCase));
      }
   }

   public void Refresh()
   {
      // The empty panel depends on the whole store, not the filter, so a search with no match
      // shows an empty list instead.
      var empty = _store.Credentials.Count == 0;
      EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
      ListScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
      if (Selected is null) _selected = null;

      Rows.Children.Clear();
      foreach (var credential in Filtered) Rows.Children.Add(RowFor(credential));
      // The selection can be hidden by the filter and still keep these buttons enabled.
      _edit.IsEnabled = _delete.IsEnabled = Selected is not null;
   }

   private Border RowFor(Credential credential)
   {
      // Columns: a 22-pixel icon, the name and account text, the mask, then the copy button.
      var grid = new Grid { Margin = new Thickness(7, 0, 4, 0) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.Children.Add(SheetParts.Symbol("person.badge.key.fill", 16, AppTheme.Brush("Sys.Orange")));
      var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
      // Falls back to the username when the credential has no name.
      stack.Children.Add(SheetParts.Text(credential.Name.Length == 0 ? credential.Username : credential.Name,
         Typo.Body, null, FontWeights.Medium));
      // With `Domain` "CORP" and `Username` "jdoe" this reads `CORP\jdoe`. With no domain it is
      // just "jdoe".
      var account = SheetParts.Text(
         credential.Domain.Length == 0 ? credential.Username : $"{credential.Domain}\\{credential.Username}",
         Typo.Caption, SheetParts.Secondary);
      account.Margin = new Thickness(0, 1, 0, 0);
      stack.Children.Add(account);
      Grid.SetColumn(stack, 1);
      grid.Children.Add(stack);
      // A fixed eight-dot mask, so rows never read the password.
      var secret = SheetParts.Text("••••••••", Typo.Mac(11.5), SheetParts.Tertiary);
      Grid.SetColumn(secret, 2);
      grid.Children.Add(secret);
      var copy = SheetParts.IconButton("doc.on.doc", L.T("Copier le mot de passe (efface le presse-papiers après 30 s)"),
         15, SheetParts.Label, "Copy" + credential.Id.ToString("N"));
      copy.Margin = new Thickness(6, 0, 0, 0);
      copy.Click += (_, e) =>
      {
         _ = CopyPassword(credential);
         e.Handled = true;
      };
      Grid.SetColumn(copy, 3);
      grid.Children.Add(copy);

      var selected = _selected == credential.Id;
      var border = new Border { Child = grid, Height = 42, CornerRadius = new CornerRadius(5), Background = Brushes.Transparent };
      if (selected) border.SetResourceReference(Border.BackgroundProperty, "Mac.SheetSelected");
      // A top divider is drawn only between two unselected rows. The previous row's `Tag`, set
      // below, records whether it was selected.
      if (Rows.Children.Count > 0 && !selected && Rows.Children[^1] is Border previous && previous.Tag is not true)
      {
         border.SetResourceReference(Border.BorderBrushProperty, "Mac.SheetGroupLine");
         border.BorderThickness = new Thickness(0, 1, 0, 0);
         border.CornerRadius = new CornerRadius(0);
      }
      border.Tag = selected;
      border.MouseLeftButtonDown += (_, e) =>
      {
         _selected = credential.Id;
         // A double click opens the editor without redrawing first. A single click redraws to move
         // the highlight.
         if (e.ClickCount == 2) _ = EditAsync(credential);
         else Refresh();
      };
      border.MouseRightButtonDown += (_, _) =>
      {
         _selected = credential.Id;
         Refresh();
      };
      // Each entry is text, action and enabled flag. "-" marks a separator.
      border.ContextMenu = SheetParts.Menu(
         (L.T("Modifier…"), (Action)(() => EditAsync(credential)), true),
         (L.T("Copier l'utilisateur"), (Action)(() => CopyUser(credential)), true),
         (L.T("Copier le mot de passe"), (Action)(() => CopyPassword(credential)), true),
         ("-", null, true),
         (L.T("Supprimer…"), (Action)(() => DeleteAsync(credential)), true));
      AutomationProperties.SetName(border, credential.Label);
      return border;
   }

   /// <summary>Crée (`null`) ou modifie le secret choisi.</summary>
   public async Task EditAsync(Credential? credential)
   {
      var editor = new CredentialEditor(Owner, _store, credential);
      // Nothing changes unless the editor returns true and has a saved credential. The new or
      // edited entry then becomes the selection.
      if (await editor.ShowAsync() != true || editor.Saved is not { } saved) return;
      _selected = saved.Id;
      Refresh();
   }

   /// <summary>La feuille d'édition ouverte, s'il y en a une.</summary>
   public CredentialEditor? OpenEditor =>
      SheetHost.Top(Owner) as CredentialEditor;

   private async Task DeleteAsync(Credential credential)
   {
      if (!await SheetAlert.ConfirmAsync(Owner,
             L.F("Supprimer « %@ » ?", credential.Name.Length == 0 ? credential.Username : credential.Name),
             L.T("Le mot de passe est effacé du coffre. Les sessions qui l'utilisent redemanderont leurs identifiants."),
             L.T("Supprimer"), destructive: true)) return;
      // Runs only after the destructive confirmation is accepted.
      _store.Remove(credential.Id);
      if (_selected == credential.Id) _selected = null;
      Refresh();
   }

   private void CopyUser(Credential credential)
   {
      try
      {
         Clipboard.SetText(credential.Username);
      }
      catch (System.Runtime.InteropServices.COMException)
      {
         // SetText peut lever COMException s'il ne peut pas verrouiller le presse-papiers.
      }
   }

   public async Task CopyPassword(Credential credential)
   {
      var name = credential.Name.Length == 0 ? credential.Username : credential.Name;
      // If authorization is refused, the password is never read from the store.
      if (!await CredentialAccess.AuthorizeAsync(Owner,
             L.F("copier le mot de passe de « %@ »", name))) return;
      // `using` disposes the UTF-8 buffer when the method exits, on every path.
      using var utf8 = _store.Password(credential.Id);
      if (utf8 is null)
      {
         Notice(L.F("Aucun mot de passe enregistré pour « %@ ».", name));
         return;
      }
      // En clair seulement dans ce tampon épinglé, effacé dès la copie faite.
      var chars = GC.AllocateArray<char>(Encoding.UTF8.GetCharCount(utf8.ReadOnlySpan), pinned: true);
      try
      {
         Encoding.UTF8.GetChars(utf8.ReadOnlySpan, chars);
         SecretClipboard.Copy(chars);
         Notice(L.T("Mot de passe copié, effacé du presse-papiers dans 30 s."));
      }
      finally
      {
         // Runs in `finally`, so the chars are zeroed even if the copy throws.
         System.Security.Cryptography.CryptographicOperations.ZeroMemory(
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(chars.AsSpan()));
      }
   }

   private void Notice(string text)
   {
      NoticeText.Text = text;
      // Stopping the old timer keeps its `Tick` from clearing a newer message early.
      _noticeTimer?.Stop();
      // The notice stays up as long as `SecretClipboard.Lifetime`.
      _noticeTimer = new DispatcherTimer { Interval = SecretClipboard.Lifetime };
      _noticeTimer.Tick += (_, _) =>
      {
         _noticeTimer.Stop();
         NoticeText.Text = "";
      };
      _noticeTimer.Start();
   }

   private void OnClose(object sender, RoutedEventArgs e) => Close(false);

   /// <summary>Le mot de passe de la zone, rendu en UTF-8 dans un <see cref="SecretBuffer"/>.</summary>
   internal static unsafe SecretBuffer PasswordUtf8(PasswordBox box)
   {
      // The unmanaged Unicode copy is zeroed and freed in `finally`. The returned buffer belongs
      // to the caller.
      using var secure = box.SecurePassword;
      var ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secure);
      try
      {
         var span = new ReadOnlySpan<char>((void*)ptr, secure.Length);
         // Sized exactly from the UTF-8 byte count. For example, "é" is one char but two bytes.
         var buffer = SecretBuffer.Allocate(Encoding.UTF8.GetByteCount(span));
         Encoding.UTF8.GetBytes(span, buffer.Span);
         return buffer;
      }
      finally
      {
         System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr);
      }
   }

   /// <summary>Aléa cryptographique sur un alphabet sans caractères ambigus. Le minimum protège
   /// contre une longueur trop courte.</summary>
   public static string GeneratePassword(int length = 20) =>
      System.Security.Cryptography.RandomNumberGenerator.GetString(
         "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789-_.+=", Math.Max(8, length));
}
