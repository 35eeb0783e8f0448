/*
 * Runs the vault dialog as a small state machine of steps. Each step is a panel that ShowStep
 * makes visible while it collapses the others. Creation goes Setup, then Recovery, then Confirm.
 * Opening goes Unlock, or Recover and then NewPassword when the password is forgotten. The change
 * purposes open straight on Change, and they pass through Recovery and Confirm when a new recovery
 * key results. Slow vault work runs on the thread pool while SetBusy disables the window. Secrets
 * are read as disposable buffers, and their input boxes are cleared before the work starts. Finish
 * either raises VaultReady for Open or closes the window for the other purposes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Priritro.App.Services;
using Priritro.Core;
using Priritro.Core.Localization;
using Priritro.Core.Vault;
using Vault = Priritro.Core.Vault.Vault;

namespace Priritro.App.UI;

/// <summary>
/// Fenêtre du coffre : créer, ouvrir, verrouiller, changer le mot de passe maître.
/// </summary>
public partial class VaultWindow : Window
{
    /// <summary>
    /// Setup, Recovery and Confirm serve creation; Unlock, Recover and NewPassword serve opening;
    /// Change serves both change purposes, and a new recovery key from it reuses Recovery and
    /// Confirm.
    /// </summary>
    public enum Step { Setup, Recovery, Confirm, Unlock, Recover, NewPassword, Change }

    /// <summary>
    /// L'assistant sert à trois choses : ouvrir le coffre, changer seulement le mot de passe
    /// maître, ou remplacer la clé de secours. Les deux dernières affichent le même écran de
    /// changement.
    /// </summary>
    public enum Purpose { Open, UnlockAndChangePassword, NewRecoveryKey }

    /// <summary>
    /// Shared by CheckNewPassword and the setup hint text, so the rule and its message stay in
    /// step.
    /// </summary>
    private const int MinimumPasswordLength = 10;

    /// <summary>
    /// Holds the open vault and the shared attempt throttle, so lockouts carry across windows and
    /// across the unlock, recover and change paths.
    /// </summary>
    private readonly VaultSession _session;
    /// <summary>
    /// Fixed at construction; it chooses the first step, the Change screen's wording, and whether
    /// Finish closes the window or raises VaultReady.
    /// </summary>
    private readonly Purpose _purpose;
    /// <summary>
    /// Owned by the window from ShowRecoveryKey until ForgetRecoveryKey disposes it.
    /// </summary>
    private SecretBuffer? _recoveryKey;
    /// <summary>
    /// Encoded key text laid out as 14 groups of 4 characters, each group starting 5 characters
    /// after the previous one; it is wiped with Array.Clear and not just dropped.
    /// </summary>
    private char[]? _recoveryText;
    /// <summary>
    /// Zero-based group index (0 to 13) asked for at confirmation; always lower than _group2 once
    /// OnRecoveryNoted has run.
    /// </summary>
    private int _group1;
    private int _group2;
    /// <summary>
    /// Vault opened with the recovery key; the window owns it until OnSaveNewPassword hands it to
    /// the session, and OnClosed disposes it otherwise.
    /// </summary>
    private Vault? _recovered;

    /// <summary>
    /// Set only by ShowStep; OnUnlock reads it to decide whether focus goes back to the password
    /// box.
    /// </summary>
    public Step Current { get; private set; }

    /// <summary>Raised when the vault is open and the main window can start.</summary>
    public event Action? VaultReady;

    /// <summary>
    /// Used for the change purposes from an open main window; it centres on the owner and stays off
    /// the taskbar, and it sets no lock reason.
    /// </summary>
    public VaultWindow(VaultSession session, Purpose purpose, Window owner)
        : this(session, null, purpose)
    {
        Owner = owner;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>
    /// Used at start-up and after a lock; the reason, if given, is shown on the Unlock step.
    /// </summary>
    public VaultWindow(VaultSession session, VaultSession.LockReason? lockReason = null)
        : this(session, lockReason, Purpose.Open) { }

    /// <summary>
    /// Compte les 30 s de blocage d'un oubli de mot de passe sous les yeux de l'utilisateur,
    /// pour qu'il voie combien de temps il lui reste au lieu d'attendre un échec de plus.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Texts are applied before any step is shown, and the Closed handler ensures the recovery key
    /// is wiped however the window ends.
    /// </summary>
    private VaultWindow(VaultSession session, VaultSession.LockReason? lockReason, Purpose purpose)
    {
        _session = session;
        _purpose = purpose;
        InitializeComponent();
        ApplyTexts();

        CloseWindowButton.ToolTip = L.T("Fermer");
        CloseWindowButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
            L.T("Fermer"));

        // Each tick re-reads the throttle; RefreshThrottle stops the timer itself once the lockout
        // ends.
        _countdown.Tick += (_, _) => RefreshThrottle();
        // Never keep the recovery key in memory longer than the window needs it.
        Closed += (_, _) => ForgetRecoveryKey();

        // The change purposes need an already open vault, so they skip the Exists check and the
        // lock reason.
        if (purpose != Purpose.Open)
        {
            ShowChangeStep();
            return;
        }

        // No vault file means first use or a lost vault; Setup then also offers any backup copy it
        // finds.
        if (_session.Exists)
        {
            ShowStep(Step.Unlock);
            // Idle minutes are truncated and clamped to at least 1, so a 30-second timeout (0.5
            // min) still reads as 1 minute.
            string? reason = lockReason switch
            {
                VaultSession.LockReason.Idle => IdleText(Math.Max(1, (int)_session.IdleTimeout.TotalMinutes)),
                VaultSession.LockReason.WindowsLocked => L.T("Verrouillé avec la session Windows."),
                VaultSession.LockReason.Suspended => L.T("Verrouillé à la mise en veille."),
                VaultSession.LockReason.ChangedOnDisk
                    => L.T("Le coffre a été modifié sur le disque par une autre instance d'Priritro : votre dernière modification n'a pas été enregistrée. Rouvrez le coffre pour voir la version enregistrée."),
                _ => null,
            };
            if (reason != null)
            {
                LockReasonText.Text = reason;
                LockReasonText.Visibility = Visibility.Visible;
            }
        }
        else
        {
            ShowStep(Step.Setup);
        }
    }

    /// <summary>
    /// The plural suffix comes from AppInfo so the message agrees with the count, e.g. 1 gets the
    /// singular and 5 the plural.
    /// </summary>
    private static string IdleText(int minutes)
        => L.F("Verrouillé après %lld minute%@ d'inactivité.", minutes, AppInfo.PluralS(minutes));

    /// <summary>
    /// Fills every step's labels at once, since all panels exist in the window and only their
    /// visibility changes.
    /// </summary>
    private void ApplyTexts()
    {
        // Le suffixe de version d'essai s'ajoute au numéro de version.
        VersionText.Text = AppInfo.VersionLabel + AppInfo.EssaiSuffix;

        // Création
        SetupTitle.Text = L.T("Bienvenue dans Priritro");
        SetupIntro.Text = L.T("Vos sessions, vos mots de passe et vos réglages sont rangés dans un coffre chiffré, sur ce PC. Choisissez le mot de passe maître qui l'ouvrira.");
        SetupPasswordLabel.Text = L.T("Mot de passe maître");
        SetupConfirmLabel.Text = L.T("Confirmez le mot de passe");
        SetupHint.Text = L.F("Au moins %lld caractères. Une phrase de quelques mots est facile à retenir et difficile à deviner.", MinimumPasswordLength);
        CreateButton.Content = L.T("Créer le coffre");
        RestoreButton.Content = L.T("Restaurer la copie de sauvegarde");

        // Clé de secours
        RecoveryTitle.Text = L.T("Votre clé de secours");
        RecoveryIntro.Text = L.T("Si vous oubliez votre mot de passe maître, cette clé est le seul moyen de rouvrir le coffre. Elle ne sera plus jamais affichée : imprimez-la ou rangez-la dans votre gestionnaire de mots de passe.");
        CopyRecoveryButton.Content = L.T("Copier");
        RecoveryWarning.Text = L.T("Sans mot de passe maître ni clé de secours, il n'y a aucun moyen de récupérer vos données : ni l'auteur d'Priritro ni personne d'autre ne peut ouvrir ce coffre.");
        RecoveryNotedButton.Content = L.T("Je l'ai notée");

        // Vérification
        ConfirmTitle.Text = L.T("Vérifions que vous l'avez bien notée");
        ConfirmIntro.Text = L.T("Tapez deux groupes de votre clé de secours, en la lisant sur ce que vous avez noté.");
        BackToRecoveryButton.Content = L.T("Revoir la clé");
        ConfirmButton.Content = L.T("Vérifier");

        // Déverrouillage
        UnlockTitle.Text = L.T("Coffre verrouillé");
        UnlockIntro.Text = L.T("Tapez votre mot de passe maître pour ouvrir le coffre.");
        ForgotButton.Content = L.T("Mot de passe oublié ? Utiliser la clé de secours");
        UnlockButton.Content = L.T("Déverrouiller");

        // Récupération
        RecoverTitle.Text = L.T("Clé de secours");
        RecoverIntro.Text = L.T("Tapez ou collez votre clé de secours : 56 caractères, les tirets et les espaces sont facultatifs.");
        BackToUnlockButton.Content = L.T("Retour");
        RecoverButton.Content = L.T("Ouvrir le coffre");

        // Nouveau mot de passe
        NewPasswordTitle.Text = L.T("Nouveau mot de passe maître");
        NewPasswordIntro.Text = L.T("Le coffre est ouvert. Choisissez un nouveau mot de passe maître ; votre clé de secours reste valable.");
        NewPasswordLabel.Text = L.T("Mot de passe maître");
        NewConfirmLabel.Text = L.T("Confirmez le mot de passe");
        SaveNewPasswordButton.Content = L.T("Enregistrer le mot de passe");

        // Changer le mot de passe
        bool newKey = _purpose == Purpose.NewRecoveryKey;
        // NewRecoveryKey reuses the Change panel with other wording and with the new-password
        // fields hidden.
        ChangeTitle.Text = newKey ? L.T("Nouvelle clé de secours") : L.T("Changer le mot de passe maître");
        ChangeIntro.Text = newKey
            ? L.T("Tapez votre mot de passe maître. Une nouvelle clé de secours sera créée et affichée une seule fois ; l'ancienne ne marchera plus.")
            : L.T("Tapez votre mot de passe actuel, puis le nouveau.");
        CurrentPasswordLabel.Text = newKey ? L.T("Mot de passe maître") : L.T("Mot de passe actuel");
        ChangeNewLabel.Text = L.T("Nouveau mot de passe maître");
        ChangeConfirmLabel.Text = L.T("Confirmez le mot de passe");
        LeakText.Text = L.T("Mon mot de passe a peut-être fuité : changer aussi la clé de chiffrement et la clé de secours");
        LeakHint.Text = L.T("Tout le coffre est rechiffré avec une nouvelle clé, et une nouvelle clé de secours vous est montrée une seule fois. Les copies du coffre faites ailleurs (sauvegardes, autre disque) s'ouvrent encore avec l'ancien mot de passe : supprimez-les.");
        CancelChangeButton.Content = L.T("Annuler");
        ChangeButton.Content = newKey ? L.T("Créer la clé de secours") : L.T("Changer le mot de passe");
        ChangeNewFields.Visibility = newKey ? Visibility.Collapsed : Visibility.Visible;
        if (_purpose != Purpose.Open) Title = ChangeTitle.Text;

        // Runs the key-box handler once so the character counter shows a starting count before
        // anything is typed.
        OnRecoverKeyChanged(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Resets every step's error text, so an error never lingers when the user goes back and forth.
    /// </summary>
    private void ShowStep(Step step)
    {
        Current = step;
        SetupStep.Visibility = step == Step.Setup ? Visibility.Visible : Visibility.Collapsed;
        RecoveryStep.Visibility = step == Step.Recovery ? Visibility.Visible : Visibility.Collapsed;
        ConfirmStep.Visibility = step == Step.Confirm ? Visibility.Visible : Visibility.Collapsed;
        UnlockStep.Visibility = step == Step.Unlock ? Visibility.Visible : Visibility.Collapsed;
        RecoverStep.Visibility = step == Step.Recover ? Visibility.Visible : Visibility.Collapsed;
        NewPasswordStep.Visibility = step == Step.NewPassword ? Visibility.Visible : Visibility.Collapsed;
        ChangeStep.Visibility = step == Step.Change ? Visibility.Visible : Visibility.Collapsed;

        foreach (var error in new[] { SetupError, ConfirmError, UnlockError, RecoverError, NewPasswordError, ChangeError, RestoreError })
            error.Visibility = Visibility.Collapsed;

        // Unlock and Setup read live state (throttle, backup files) each time they are shown, not
        // only at construction.
        if (step == Step.Unlock) RefreshThrottle();
        if (step == Step.Setup) RefreshRestoreOffer();

        // On laisse l'affichage se faire avant de donner le focus au PasswordBox.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // The Recovery step has no password box, so it falls through to its confirmation
            // button.
            PasswordBox? target = step switch
            {
                Step.Setup => SetupPassword,
                Step.Confirm => ConfirmGroup1,
                Step.Unlock => UnlockPassword,
                Step.Recover => RecoverKey,
                Step.NewPassword => NewPassword,
                Step.Change => CurrentPassword,
                _ => null,
            };
            if (target != null) target.Focus();
            else if (step == Step.Recovery) RecoveryNotedButton.Focus();
        });
    }

    /// <summary>
    /// Errors are TextBlocks hidden until used; ShowStep hides them again.
    /// </summary>
    private static void ShowError(TextBlock block, string text)
    {
        block.Text = text;
        block.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Passing text shows the overlay and disables the whole window, so no second click starts
    /// another operation while an await is pending; null restores both.
    /// </summary>
    private void SetBusy(string? text)
    {
        BusyOverlay.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        BusyText.Text = text ?? "";
        IsEnabled = text == null;
    }

    // ------------------------------------------------------------------ création

    private void OnSetupPasswordChanged(object sender, RoutedEventArgs e)
        => SetupError.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Returns the first problem or null. Length is checked first, so a short password is reported
    /// as too short even when the two entries also differ.
    /// </summary>
    private static string? CheckNewPassword(PasswordBox password, PasswordBox confirm)
    {
        if (SecureInput.VisibleLength(password) < MinimumPasswordLength)
            return L.F("Le mot de passe maître doit faire au moins %lld caractères.", MinimumPasswordLength);
        if (!SecureInput.SameText(password, confirm))
            return L.T("Les deux mots de passe ne sont pas identiques.");
        return null;
    }

    // ------------------------------------------------------------------ restauration de secours

    /// <summary>La copie de sauvegarde à ramener, si le coffre a disparu et qu'il en reste une.</summary>
    private Vault.BackupCopy? _restorable;

    /// <summary>
    /// Création sans fichier dans le dossier : soit le coffre a disparu, soit c'est la première
    /// fois. S'il reste une copie de sauvegarde, on propose de la ramener au lieu de faire
    /// comme si l'utilisateur n'avait jamais eu de données.
    /// </summary>
    private void RefreshRestoreOffer()
    {
        // The first copy returned is the one offered; any others are only counted in the text.
        var copies = Priritro.Core.Vault.Vault.FindBackups(AppPaths.VaultFile);
        _restorable = copies.Count > 0 ? copies[0] : null;
        RestoreBox.Visibility = _restorable == null ? Visibility.Collapsed : Visibility.Visible;
        if (_restorable == null) return;

        string text = L.F("Le coffre n'est plus à sa place, mais une copie de sauvegarde existe encore : %@, du %@. La restaurer vous rend vos sessions et vos mots de passe ; elle s'ouvre avec le mot de passe maître qu'elle avait. Créer un coffre neuf, plus bas, laisse cette copie de côté.",
            _restorable.FileName, _restorable.LastWriteTime.ToString("g"));
        // With three copies found, the extra sentence reports 2 more.
        if (copies.Count > 1) text += " " + L.F("Autres copies dans le dossier des données : %lld.", copies.Count - 1);
        RestoreText.Text = text;
        RestoreError.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Restoring moves the user to Unlock, since a restored copy opens with the password it had and
    /// the window has nothing to set up.
    /// </summary>
    private void OnRestoreBackup(object sender, RoutedEventArgs e)
    {
        // The offer may be gone if no copy was found; the click then does nothing.
        if (_restorable is not { } copy) return;
        try
        {
            AppPaths.EnsureDataDirectory();
            Vault.RestoreBackup(AppPaths.VaultFile, copy.Path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowError(RestoreError, L.F("La copie n'a pas pu être restaurée : %@", SystemMessage.For(ex)));
            return;
        }

        UnlockPassword.Clear();
        ShowStep(Step.Unlock);
        LockReasonText.Text = L.T("Copie de sauvegarde restaurée. Elle s'ouvre avec le mot de passe maître qu'elle avait.");
        LockReasonText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Creates the vault with a new password, then opens it in the session and shows the recovery
    /// key; VaultReady waits until the key has been confirmed.
    /// </summary>
    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        if (CheckNewPassword(SetupPassword, SetupConfirm) is { } problem)
        {
            ShowError(SetupError, problem);
            return;
        }

        // The password is copied into a disposable buffer and both boxes are cleared before the
        // slow work starts; the finally block disposes the buffer on every path.
        var password = SecureInput.PasswordBytes(SetupPassword);
        SetupPassword.Clear();
        SetupConfirm.Clear();
        SetBusy(L.T("Création du coffre…"));
        try
        {
            AppPaths.EnsureDataDirectory();
            // The out argument cannot leave the lambda, so it is returned in a tuple; tuple
            // elements are evaluated left to right, so k is set by Create before it is read.
            var (vault, recoveryKey) = await Task.Run(() =>
                (Vault.Create(AppPaths.VaultFile, password.ReadOnlySpan, Argon2Settings.Default, out var k), k));
            _session.Opened(vault);
            _session.Throttle.RecordSuccess();
            ShowRecoveryKey(recoveryKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(SetupError, L.F("Impossible de créer le coffre : %@", SystemMessage.For(ex)));
        }
        finally
        {
            password.Dispose();
            SetBusy(null);
        }
    }

    /// <summary>Les 14 groupes de 4 caractères affichés dans la liste.</summary>
    private static List<Group> Groups(char[] text) => Enumerable.Range(0, 14)
        .Select(i => new Group((i + 1).ToString(), new string(text, i * 5, 4))).ToList();

    private sealed record Group(string Number, string Text);

    /// <summary>
    /// Copies the key text from the char array without first building a string from it.
    /// </summary>
    private void OnCopyRecovery(object sender, RoutedEventArgs e)
    {
        if (_recoveryText == null) return;
        SecretClipboard.Copy(_recoveryText);
        CopyRecoveryInfo.Text = L.T("Clé copiée, effacée du presse-papiers dans 30 s.");
    }

    /// <summary>
    /// After the user says the key is noted, the window asks for two random groups of it before it
    /// finishes.
    /// </summary>
    private void OnRecoveryNoted(object sender, RoutedEventArgs e)
    {
        // Deux groupes distincts tirés au hasard : on prouve que la clé a bien été retenue,
        // pas qu'un seul groupe a été lu. Le tirage est cryptographique.
        _group1 = RandomNumberGenerator.GetInt32(14);
        do { _group2 = RandomNumberGenerator.GetInt32(14); } while (_group2 == _group1);
        // Sorting makes the first field ask for the lower-numbered group; draws of 9 then 3 become
        // groups 4 and 10.
        if (_group2 < _group1) (_group1, _group2) = (_group2, _group1);

        ConfirmLabel1.Text = L.F("Groupe n° %lld", _group1 + 1);
        ConfirmLabel2.Text = L.F("Groupe n° %lld", _group2 + 1);
        ConfirmGroup1.Clear();
        ConfirmGroup2.Clear();
        ShowStep(Step.Confirm);
    }

    private void OnBackToRecovery(object sender, RoutedEventArgs e) => ShowStep(Step.Recovery);

    /// <summary>
    /// On success the key is wiped before Finish, so it is gone before the main window starts or
    /// the dialog closes.
    /// </summary>
    private void OnConfirmRecovery(object sender, RoutedEventArgs e)
    {
        if (_recoveryText == null) return;
        // The non-short-circuit & evaluates both groups even when the first one already fails.
        bool ok = GroupMatches(ConfirmGroup1, _group1) & GroupMatches(ConfirmGroup2, _group2);
        if (!ok)
        {
            ShowError(ConfirmError, L.T("Ce n'est pas le bon groupe : relisez votre clé de secours."));
            return;
        }
        ForgetRecoveryKey();
        Finish();
    }

    /// <summary>Compare le groupe <paramref name="group"/> (0 à 13) d'un SecureString avec la clé, sans allocation .NET.</summary>
    private unsafe bool GroupMatches(PasswordBox box, int group)
    {
        // Normalisé comme la clé (casse, I/L → 1, O → 0).
        static char Normalize(char c)
        {
            char u = char.ToUpperInvariant(c);
            return u is 'I' or 'L' ? '1' : u == 'O' ? '0' : u;
        }

        using var secure = box.SecurePassword;
        // Exactly 4 characters are required, so a group typed with a dash or a space fails.
        if (secure.Length != 4) return false;
        var ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            var input = new ReadOnlySpan<char>((void*)ptr, secure.Length);
            var expected = _recoveryText.AsSpan(group * 5, 4);
            int diff = 0;
            // Differences are OR-ed over all 4 positions instead of returning at the first
            // mismatch; any nonzero bit means the group differs.
            for (int i = 0; i < 4; i++)
                diff |= Normalize(input[i]) ^ expected[i];
            return diff == 0;
        }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }

    /// <summary>
    /// Takes ownership of the buffer; from here ForgetRecoveryKey is responsible for disposing it.
    /// </summary>
    private void ShowRecoveryKey(SecretBuffer recoveryKey)
    {
        _recoveryKey = recoveryKey;
        _recoveryText = RecoveryKey.Encode(recoveryKey.ReadOnlySpan);
        RecoveryGroups.ItemsSource = Groups(_recoveryText);
        ShowStep(Step.Recovery);
    }

    /// <summary>
    /// Runs on confirmation and again on Closed; fields are nulled, so the second call does
    /// nothing.
    /// </summary>
    private void ForgetRecoveryKey()
    {
        // On retire la clé de l'écran avant d'effacer sa copie en mémoire.
        RecoveryGroups.ItemsSource = null;
        if (_recoveryText != null) Array.Clear(_recoveryText);
        _recoveryText = null;
        _recoveryKey?.Dispose();
        _recoveryKey = null;
    }

    // ------------------------------------------------------------------ déverrouillage

    /// <summary>
    /// Affiche le compte à rebours du blocage et libère le bouton dès qu'il est écoulé. Appelé
    /// à l'ouverture de l'écran, à chaque essai raté et chaque seconde pendant le blocage.
    /// </summary>
    private void RefreshThrottle()
    {
        // Ceiling means a remaining 4.2 s is shown as 5 s, so the display never reaches 0 while
        // the lockout still holds.
        var remaining = _session.Throttle.Remaining;
        bool blocked = remaining > TimeSpan.Zero;
        UnlockButton.IsEnabled = !blocked;
        if (blocked)
        {
            ShowError(UnlockError, L.F("Trop d'essais : nouvel essai possible dans %lld s.", (int)Math.Ceiling(remaining.TotalSeconds)));
            _countdown.Start();
        }
        else
        {
            _countdown.Stop();
            // Only a throttle message is hidden when the lockout ends; a "wrong password" error
            // stays visible.
            if (UnlockError.Text.StartsWith(L.T("Trop d'essais"), StringComparison.Ordinal))
                UnlockError.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The throttle is checked before the password is read, so a locked-out click neither counts as
    /// a failure nor touches the vault file.
    /// </summary>
    private async void OnUnlock(object sender, RoutedEventArgs e)
    {
        if (_session.Throttle.Remaining > TimeSpan.Zero) { RefreshThrottle(); return; }

        var password = SecureInput.PasswordBytes(UnlockPassword);
        UnlockPassword.Clear();
        SetBusy(L.T("Ouverture du coffre…"));
        try
        {
            // Argon2id takes a moment (≈ 1 s): do it off the UI thread.
            var vault = await Task.Run(() => Vault.Unlock(AppPaths.VaultFile, password.ReadOnlySpan));
            // The throttle is reset before the session gets the vault; Finish then hands over to
            // the main window.
            _session.Throttle.RecordSuccess();
            _session.Opened(vault);
            Finish();
        }
        catch (VaultUnlockException ex)
        {
            // Only a wrong password counts toward the lockout; any other unlock failure is shown
            // as a file modified elsewhere and is not counted.
            if (ex.Failure == VaultUnlockFailure.WrongSecret)
            {
                _session.Throttle.RecordFailure();
                ShowError(UnlockError, L.T("Mot de passe incorrect."));
                // After the failure that starts a lockout, the countdown replaces the
                // wrong-password text.
                if (_session.Throttle.Remaining > TimeSpan.Zero) RefreshThrottle();
            }
            else
            {
                ShowError(UnlockError, L.T("Le coffre a été modifié en dehors d'Priritro : ouverture refusée. Une copie de la version précédente est dans coffre.eukvault.bak."));
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowError(UnlockError, L.F("Coffre illisible : %@", SystemMessage.For(ex)) + BackupHint());
        }
        finally
        {
            password.Dispose();
            SetBusy(null);
            // Rendre le focus au champ du mot de passe.
            if (IsVisible && Current == Step.Unlock) UnlockPassword.Focus();
        }
    }

    /// <summary>
    /// The hint is appended only when a .bak file sits next to the vault file.
    /// </summary>
    private static string BackupHint() => File.Exists(AppPaths.VaultFile + ".bak")
        ? " " + L.T("Une copie de la version précédente est dans coffre.eukvault.bak.")
        : "";

    private void OnForgot(object sender, RoutedEventArgs e)
    {
        RecoverKey.Clear();
        ShowStep(Step.Recover);
    }

    /// <summary>
    /// Counts the recovery characters against 56 (14 groups of 4), so separators do not add to the
    /// count.
    /// </summary>
    private void OnRecoverKeyChanged(object sender, RoutedEventArgs e)
    {
        RecoverCount.Text = L.F("%lld / %lld caractères", SecureInput.RecoveryKeyLength(RecoverKey), 56);
        RecoverError.Visibility = Visibility.Collapsed;
    }

    private void OnBackToUnlock(object sender, RoutedEventArgs e)
    {
        RecoverKey.Clear();
        ShowStep(Step.Unlock);
    }

    /// <summary>
    /// Opens the vault with the recovery key but does not hand it to the session; the user must set
    /// a new password first.
    /// </summary>
    private async void OnRecover(object sender, RoutedEventArgs e)
    {
        // Même verrou que pour le mot de passe : 14 groupes Base32 se testeraient trop vite.
        if (_session.Throttle.Remaining > TimeSpan.Zero)
        {
            ShowError(RecoverError, L.F("Trop d'essais : nouvel essai possible dans %lld s.", (int)Math.Ceiling(_session.Throttle.Remaining.TotalSeconds)));
            return;
        }
        // A key that fails parsing is rejected before the vault file is read and is not counted as
        // a failure; the box keeps its text so the typo can be corrected.
        var key = SecureInput.RecoveryKeyBytes(RecoverKey);
        if (key == null)
        {
            ShowError(RecoverError, L.T("Cette clé n'est pas valable : vérifiez chaque groupe (une faute de frappe est détectée)."));
            return;
        }

        RecoverKey.Clear();
        SetBusy(L.T("Ouverture du coffre…"));
        try
        {
            // The vault stays in _recovered, owned by the window, until OnSaveNewPassword hands it
            // over.
            _recovered = await Task.Run(() => Vault.UnlockWithRecoveryKey(AppPaths.VaultFile, key.ReadOnlySpan));
            _session.Throttle.RecordSuccess();
            NewPassword.Clear();
            NewConfirm.Clear();
            ShowStep(Step.NewPassword);
        }
        catch (VaultUnlockException ex)
        {
            // NoRecoveryKey and tampering are reported without touching the throttle.
            if (ex.Failure == VaultUnlockFailure.WrongSecret) _session.Throttle.RecordFailure();
            ShowError(RecoverError, ex.Failure switch
            {
                VaultUnlockFailure.WrongSecret => L.T("Cette clé de secours n'ouvre pas ce coffre."),
                VaultUnlockFailure.NoRecoveryKey => L.T("Ce coffre n'a pas de clé de secours."),
                _ => L.T("Le coffre a été modifié en dehors d'Priritro : ouverture refusée. Une copie de la version précédente est dans coffre.eukvault.bak."),
            });
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowError(RecoverError, L.F("Coffre illisible : %@", SystemMessage.For(ex)) + BackupHint());
        }
        finally
        {
            key.Dispose();
            SetBusy(null);
        }
    }

    /// <summary>
    /// Gives the recovered vault a new password, then hands it to the session; on a save error
    /// _recovered is kept so the user can try again.
    /// </summary>
    private async void OnSaveNewPassword(object sender, RoutedEventArgs e)
    {
        if (_recovered == null) return;
        if (CheckNewPassword(NewPassword, NewConfirm) is { } problem)
        {
            ShowError(NewPasswordError, problem);
            return;
        }

        var password = SecureInput.PasswordBytes(NewPassword);
        NewPassword.Clear();
        NewConfirm.Clear();
        SetBusy(L.T("Enregistrement du mot de passe…"));
        try
        {
            var vault = _recovered;
            await Task.Run(() => vault.ChangePassword(password.ReadOnlySpan, Argon2Settings.Default));
            _session.Opened(vault);
            // Without this, OnClosed would dispose a vault the session now uses.
            _recovered = null; // ownership transferred
            WarnIfBackupStale(vault);
            Finish();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(NewPasswordError, L.F("Impossible d'enregistrer le coffre : %@", SystemMessage.For(ex)));
        }
        finally
        {
            password.Dispose();
            SetBusy(null);
        }
    }

    /// <summary>
    /// Resets all change fields and the leak box. ShowStep refreshes the throttle only for Unlock,
    /// so an active lockout is reported here.
    /// </summary>
    private void ShowChangeStep()
    {
        CurrentPassword.Clear();
        ChangeNewPassword.Clear();
        ChangeConfirm.Clear();
        LeakBox.IsChecked = false;
        ShowStep(Step.Change);
        if (_session.Throttle.Remaining > TimeSpan.Zero)
            ShowError(ChangeError, L.F("Trop d'essais : nouvel essai possible dans %lld s.", (int)Math.Ceiling(_session.Throttle.Remaining.TotalSeconds)));
    }

    /// <summary>
    /// Checks the current password, then changes it, or with the leak box also rotates the data
    /// key, or only replaces the recovery key. A new recovery key goes through the same showing
    /// and confirming steps as at creation.
    /// </summary>
    private async void OnChange(object sender, RoutedEventArgs e)
    {
        // The lockout is checked before the new-password check, so a blocked user gets the
        // countdown instead of a validation error.
        var remaining = _session.Throttle.Remaining;
        if (remaining > TimeSpan.Zero)
        {
            ShowError(ChangeError, L.F("Trop d'essais : nouvel essai possible dans %lld s.", (int)Math.Ceiling(remaining.TotalSeconds)));
            return;
        }
        bool newKey = _purpose == Purpose.NewRecoveryKey;
        // The leak box only matters when changing the password; a new recovery key never rotates
        // the data key.
        bool rotate = !newKey && LeakBox.IsChecked == true;
        if (!newKey && CheckNewPassword(ChangeNewPassword, ChangeConfirm) is { } problem)
        {
            ShowError(ChangeError, problem);
            return;
        }

        var current = SecureInput.PasswordBytes(CurrentPassword);
        // No new password is read for a new recovery key, so next stays null and the finally only
        // disposes what exists.
        var next = newKey ? null : SecureInput.PasswordBytes(ChangeNewPassword);
        CurrentPassword.Clear();
        ChangeNewPassword.Clear();
        ChangeConfirm.Clear();
        SetBusy(L.T("Enregistrement du mot de passe…"));
        try
        {
            // The current password is checked against the open vault first; a wrong one counts
            // toward the lockout and saves nothing.
            var vault = _session.Current;
            if (!await Task.Run(() => vault.VerifyPassword(current.ReadOnlySpan)))
            {
                _session.Throttle.RecordFailure();
                ShowError(ChangeError, L.T("Mot de passe incorrect."));
                return;
            }
            _session.Throttle.RecordSuccess();
            SecretBuffer? recoveryKey = null;
            // Replacing the recovery key and rotating keys both return a new recovery key to show;
            // a plain password change returns none.
            if (newKey) recoveryKey = await Task.Run(vault.ReplaceRecoveryKey);
            else if (rotate) recoveryKey = await Task.Run(() => vault.RotateKeys(next!.ReadOnlySpan, Argon2Settings.Default));
            else await Task.Run(() => vault.ChangePassword(next!.ReadOnlySpan, Argon2Settings.Default));
            // Set once the vault is saved, before any recovery key is shown, so it stays true even
            // if that confirmation is abandoned.
            Changed = true;
            // A rotated data key no longer matches the remembered one.
            if (rotate) _session.RememberKey();
            WarnIfBackupStale(vault);
            // Without a new key there is nothing to confirm, and Finish closes the window because
            // this step only exists for the change purposes.
            if (recoveryKey == null)
            {
                Finish();
                return;
            }
            // The new key then goes through Recovery and Confirm as at creation, and
            // OnConfirmRecovery closes the window.
            ShowRecoveryKey(recoveryKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ChangeError, L.F("Impossible d'enregistrer le coffre : %@", SystemMessage.For(ex)));
        }
        finally
        {
            current.Dispose();
            next?.Dispose();
            SetBusy(null);
        }
    }

    /// <summary>
    /// Read by the caller after the window closes to tell whether the vault was saved with a new
    /// password or key.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Prévient d'une copie de sauvegarde à supprimer. Rien ne s'affiche si la copie a bien
    /// été remplacée.
    /// </summary>
    private void WarnIfBackupStale(Vault vault)
    {
        if (vault.StaleBackupError is not { } reason) return;
        Dialog.Confirm(this,
            L.T("Copie de sauvegarde à supprimer"),
            L.F("Le coffre est enregistré, mais sa copie de sauvegarde (coffre.eukvault.bak) n'a pas pu être remplacée : %@\n\nElle s'ouvre encore avec l'ancien mot de passe ou l'ancienne clé de secours : supprimez-la dès que possible.", reason),
            L.T("OK"), false);
    }

    private void OnCancelChange(object sender, RoutedEventArgs e) => Close();

    /// <summary>Déplace la fenêtre à la souris - gardé même avec WindowStyle="None" par Windows.</summary>
    private void OnDragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the left button still down; it throws if the button was released in
        // between, and that case is ignored.
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
        try { DragMove(); } catch (InvalidOperationException) { /* relâché juste avant */ }
    }

    /// <summary>Le bouton de fermeture ferme la fenêtre.</summary>
    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Stops the lockout countdown. For Open it only raises VaultReady and leaves the window to the
    /// handler; the other purposes close it.
    /// </summary>
    private void Finish()
    {
        _countdown.Stop();
        if (_purpose != Purpose.Open)
        {
            Close();
            return;
        }
        VaultReady?.Invoke();
    }

    /// <summary>
    /// Disposes a recovered vault that was never handed to the session; the recovery key is wiped
    /// separately by the Closed handler.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _countdown.Stop();
        _recovered?.Dispose();
        base.OnClosed(e);
    }
}
