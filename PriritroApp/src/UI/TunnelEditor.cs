/*
 * Edits a tunnel in place inside a sheet: fixed chrome (title, kind segments, explanation line,
 * footer with problem text and buttons) is built once, while the form below is rebuilt by Build
 * for the chosen kind and authentication mode. Every field handler writes straight into the
 * tunnel, records its key as touched and calls Update. Update refreshes the explanation and runs
 * ShowProblem, which validates through Problems, enables Save and colours labels. The flags
 * _passwordMode, _newPassword and _lastCredential and the _touched set outlive rebuilds, and
 * PlaceSheet sizes the sheet once after the first Build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Tunnels;

namespace Priritro.App.UI;

public sealed partial class TunnelEditor : SheetContent
{
	/// <summary>
	/// Minimum height of each note added under the authentication rows.
	/// </summary>
	private const double NoteHeight = 30;

	// The floating sheet keeps a 24-point margin above and below.
	private const double EdgeGap = 24;

	/// <summary>
	/// Result returns this same instance, so each edit reaches the caller's tunnel as it is typed;
	/// no copy is made here.
	/// </summary>
	private readonly Tunnel _tunnel;
	private readonly CredentialStore _credentials;
	private readonly GroupedForm _form = new() { Margin = new Thickness(20, 0, 20, 20), FirstSectionSpacing = 20, SectionSpacing = EdgeGap };
	private readonly TextBlock _explanation = new()
	{
		FontSize = Typo.Callout,
		TextWrapping = TextWrapping.Wrap,
		Margin = new Thickness(20, 10, 20, 0),
		LineHeight = 17,
		LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
		MinHeight = 34
	};
	private readonly TextBlock _problem = new()
	{
		FontSize = Typo.Subheadline,
		TextWrapping = TextWrapping.Wrap,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(0, 0, 16, 0),
		LineHeight = 15,
		LineStackingStrategy = LineStackingStrategy.BlockLineHeight
	};
	/// <summary>
	/// Enabled only while Problems returns an empty list.
	/// </summary>
	private readonly Button _save;
	/// <summary>
	/// Segment button per kind; Build syncs their checked state with the tunnel's kind.
	/// </summary>
	private readonly Dictionary<TunnelKind, RadioButton> _kinds = new();
	/// <summary>
	/// Hint of the current name field, replaced on each Build and kept equal to the tunnel's
	/// Summary.
	/// </summary>
	private TextBlock? _nameHint;
	/// <summary>
	/// A single PasswordBox reused across rebuilds, so a typed password survives switching kinds;
	/// NewPasswordField moves it into each new form.
	/// </summary>
	private readonly PasswordBox _password = new() { Name = "PasswordBox" };
	/// <summary>
	/// Row labels keyed by field; cleared on each Build so colouring only reaches rows that exist
	/// in the current form.
	/// </summary>
	private readonly Dictionary<string, TextBlock> _labels = new();
	/// <summary>
	/// Keys of fields the user has edited; not cleared by Build, so red marks persist across kind
	/// changes.
	/// </summary>
	private readonly HashSet<string> _touched = new();
	/// <summary>
	/// When non-empty, ShowProblem shows this instead of validation problems; any Update clears it.
	/// </summary>
	private string _saveError = "";
	/// <summary>
	/// False means key or agent authentication, true means a password from the credential store.
	/// </summary>
	private bool _passwordMode;
	/// <summary>
	/// In password mode, true when the "new password" entry is chosen, which shows the password box
	/// instead of a note.
	/// </summary>
	private bool _newPassword;
	/// <summary>
	/// Credential remembered when leaving password mode, so switching back restores it.
	/// </summary>
	private Guid? _lastCredential;

	public Tunnel Result => _tunnel;

	public TunnelEditor(Window owner, Tunnel tunnel, CredentialStore credentials, bool isNew = true)
	{
		Owner = owner;
		_tunnel = tunnel;
		_credentials = credentials;
		_passwordMode = tunnel.UsesPassword;

		_password.Style = (Style)FindResource("Sheet.FormPasswordBox");
		// This handler is attached once; typing marks "Password" touched and revalidates.
		_password.PasswordChanged += (_, _) => { _touched.Add("Password"); Update(); };

		SheetSize = SheetSizes.TunnelEditor;
		Title = isNew ? L.T("Nouveau tunnel") : L.T("Modifier le tunnel");

		_explanation.Foreground = SheetParts.Secondary;
		_form.FirstSectionSpacing = 20;
		_form.SectionSpacing = EdgeGap;

		var head = new TextBlock
		{
			Text = Title,
			FontSize = Typo.Title3,
			FontWeight = FontWeights.Bold,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Margin = new Thickness(20, 18, 20, 0),
			Foreground = SheetParts.Label,
			Name = "TitleText"
		};

		// One segment of equal width per tunnel kind.
		var grid = new Grid();
		// Button names and the group name are built from the kind and this instance's hash,
		// keeping each editor's segments in their own group.
		foreach (var kind in Enum.GetValues<TunnelKind>())
		{
			var button = new RadioButton
			{
				Content = TunnelKindInfo.ShortLabel(kind),
				Style = (Style)FindResource("Sheet.Segment"),
				GroupName = "Kind" + GetHashCode(),
				Name = "Kind" + kind,
				Height = EdgeGap,
				ToolTip = TunnelKindInfo.Label(kind)
			};
			AutomationProperties.SetName(button, TunnelKindInfo.Label(kind));
			button.Checked += (_, _) =>
			{
				// Build sets IsChecked, which raises Checked again; the kind comparison stops that
				// from rebuilding in a loop.
				if (_tunnel.Kind != kind) { _tunnel.Kind = kind; Build(); }
			};
			_kinds[kind] = button;
			// The column index is the count before adding, giving columns 0, 1, 2…; the default
			// star widths make the segments equal.
			Grid.SetColumn(button, grid.ColumnDefinitions.Count);
			grid.ColumnDefinitions.Add(new() { });
			grid.Children.Add(button);
		}

		// One recessed pill holding the segments.
		var segmented = new Border
		{
			Child = grid,
			Background = AppTheme.Brush("Mac.SheetSegmented"),
			CornerRadius = new CornerRadius(7),
			Padding = new Thickness(1),
			Margin = new Thickness(20, 14, 20, 0)
		};

		_save = SheetParts.Button(L.T("Enregistrer"), null, "SaveButton", isDefault: true);
		_save.Click += (_, _) => Save();
		var cancel = SheetParts.Button(L.T("Annuler"), null, "CancelButton");
		cancel.Click += (_, _) => Close(false);
		cancel.Margin = new Thickness(0, 0, 10, 0);
		DefaultButton = _save;
		CancelButton = cancel;

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		buttons.Children.Add(cancel);
		buttons.Children.Add(_save);
		var footer = new Grid { Margin = new Thickness(20, 12, 20, 14), MinHeight = 28 };
		footer.ColumnDefinitions.Add(new() { });
		footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		Grid.SetColumn(buttons, 1);
		footer.Children.Add(_problem);
		footer.Children.Add(buttons);

		// Bottom-docked children are added first so the footer stays pinned; the scroll viewer,
		// added last, fills the remaining height.
		var root = new DockPanel();
		DockPanel.SetDock(footer, Dock.Bottom);
		root.Children.Add(footer);
		var footerDivider = SheetParts.Divider();
		DockPanel.SetDock(footerDivider, Dock.Bottom);
		root.Children.Add(footerDivider);
		DockPanel.SetDock(head, Dock.Top);
		root.Children.Add(head);
		DockPanel.SetDock(segmented, Dock.Top);
		root.Children.Add(segmented);
		DockPanel.SetDock(_explanation, Dock.Top);
		root.Children.Add(_explanation);
		var formDivider = SheetParts.Divider();
		formDivider.Margin = new Thickness(0, 12, 0, 0);
		DockPanel.SetDock(formDivider, Dock.Top);
		root.Children.Add(formDivider);
		var formScroll = new ScrollViewer
		{
			Style = (Style)FindResource("Sheet.ScrollViewer"),
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Content = _form,
			Name = "FormScroll"
		};
		root.Children.Add(formScroll);
		Content = root;

		// The form must exist before PlaceSheet measures it.
		Build();
		PlaceSheet(root);
	}

	/// <summary>
	/// Sizing always uses the Local kind, so the sheet's position does not depend on the kind it
	/// opened with.
	/// </summary>
	private void PlaceSheet(DockPanel dock)
	{
		// Measure the sheet on the local kind, then restore the chosen one.
		var kind = _tunnel.Kind;
		_tunnel.Kind = TunnelKind.Local;
		Build();
		dock.Measure(new Size(SheetSize.Width, double.PositiveInfinity));
		var desired = dock.DesiredSize.Height;
		_tunnel.Kind = kind;
		// Cleared so the ??= in the second Build focuses the name box of the final form, not the
		// one built for measuring.
		InitialFocus = null;
		Build();

		var ownerH = Owner.ActualHeight;
		// Example: owner 800 high, desired 500 gives TopOffset 150 and MaxHeight max(320,
		// 800−150−24) = 626; owner 400 gives TopOffset 24 and MaxHeight 352.
		TopOffset = Math.Max(EdgeGap, (ownerH - desired) / 2);
		dock.MaxHeight = Math.Max(320, ownerH - TopOffset - EdgeGap);
		Owner.SizeChanged += OnOwnerResize;
		// Detaches the resize handler so the owner stops updating a closed sheet.
		Closed += (_, _) => Owner.SizeChanged -= OnOwnerResize;
		return;

		// TopOffset stays fixed on resize; only the maximum height follows the owner, with a 320
		// floor.
		void OnOwnerResize(object sender, SizeChangedEventArgs e)
			=> dock.MaxHeight = Math.Max(320, e.NewSize.Height - TopOffset - EdgeGap);
	}

	/// <summary>Rebuild the grouped inset form around the chosen kind. Recreating is cheaper
	/// than trying to mutate a form whose groups and separators are
	/// entirely per-kind.</summary>
	private void Build()
	{
		foreach (var (kind, button) in _kinds) button.IsChecked = kind == _tunnel.Kind;
		_form.Children.Clear();
		_labels.Clear();

		// The name field's placeholder is the tunnel's Summary.
		var (nameGrid, nameBox) = GroupedForm.Field(_tunnel.Name, _tunnel.Summary, "NameBox");
		_nameHint = GroupedForm.HintOf(nameGrid);
		nameBox.TextChanged += (_, _) => { _tunnel.Name = nameBox.Text; Update(); };
		_form.Section("");
		_form.Row(L.T("Nom"), nameGrid, 36);
		// Keeps the first name box assigned, so rebuilds do not move focus.
		InitialFocus ??= nameBox;

		_form.Section(L.T("Serveur SSH"));
		Add("SshHost", L.T("Hôte"), Text("SshHost", _tunnel.SshHost, v => _tunnel.SshHost = v, "SshHostBox"));
		Add("SshPort", L.T("Port"), Port("SshPort", _tunnel.SshPort, v => _tunnel.SshPort = v, "SshPortBox"));
		// An unset user resolves to the chosen credential's – show it.
		var credential = _credentials.Get(_tunnel.CredentialId);
		// The credential's username is only a placeholder; SshUser itself stays empty until typed.
		Add("SshUser", L.T("Utilisateur"), Text("SshUser", _tunnel.SshUser, v => _tunnel.SshUser = v, "SshUserBox", credential?.Username ?? ""));

		_form.Section(L.T("Authentification"));
		_form.Row(L.T("Méthode"), AuthenticationPicker(), 36);
		if (!_passwordMode)
		{
			Add("KeyPath", L.T("Clé privée"), KeyField());
			AddNote(L.T("Sans clé indiquée, ssh utilise l'agent SSH, puis vos clés habituelles."));
		}
		else
		{
			_form.Row(L.T("Identifiant"), CredentialPicker(), 36);

			if (_newPassword)
			{
				Add("Password", L.T("Mot de passe"), NewPasswordField());
			}
			else
			{
				// An id that is set but missing from the store counts as unresolved.
				var unresolved = _tunnel.CredentialId is { } cid && _credentials.Get(cid) is null;
				AddNote(unresolved
					? L.T("L'identifiant de ce tunnel n'est plus dans le coffre : son mot de passe sera demandé à chaque démarrage.")
					: L.T("Le mot de passe est lu dans l'identifiant choisi du coffre, au démarrage du tunnel."));
			}
		}

		// A remote tunnel listens on the server, so it gets no listen-address row and its section
		// title changes.
		_form.Section(_tunnel.Kind == TunnelKind.Remote ? L.T("Écoute sur le serveur SSH") : L.T("Écoute sur ce PC"));
		if (_tunnel.Kind != TunnelKind.Remote)
			Add("ListenHost", L.T("Adresse"), Text("ListenHost", _tunnel.ListenHost, v => _tunnel.ListenHost = v, "ListenHostBox"));
		Add("ListenPort", L.T("Port"),
			Port("ListenPort", _tunnel.ListenPort, v => _tunnel.ListenPort = v, "ListenPortBox"));

		// A dynamic proxy has no fixed destination, so the destination section is left out.
		if (_tunnel.Kind != TunnelKind.DynamicProxy)
		{
			_form.Section(L.T("Serveur de destination"));
			Add("DestinationHost", L.T("Hôte"), Text("DestinationHost", _tunnel.DestinationHost, v => _tunnel.DestinationHost = v, "DestinationHostBox"));
			Add("DestinationPort", L.T("Port"), Port("DestinationPort", _tunnel.DestinationPort, v => _tunnel.DestinationPort = v, "DestinationPortBox"));
		}

		// Revalidates against the new rows and repaints labels and footer.
		Update();
	}

	/// <summary>
	/// Relies on the row's first child being its label TextBlock.
	/// </summary>
	private void Add(string key, string label, FrameworkElement value)
		=> _labels[key] = (TextBlock)_form.Row(label, value, 36).Children[0];

	private void AddNote(string text) => _form.Children.Add(new TextBlock
	{
		Text = text,
		FontSize = Typo.Subheadline,
		Foreground = SheetParts.Secondary,
		TextWrapping = TextWrapping.Wrap,
		Margin = new System.Windows.Thickness(10, 8, 10, 0),
		MinHeight = NoteHeight,
		LineHeight = 15,
		LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
		Name = "AuthNote"
	});

	/// <summary>
	/// Index 0 is key or agent, index 1 is password; the initial index mirrors _passwordMode.
	/// </summary>
	private ComboBox AuthenticationPicker()
	{
		var options = new[] { L.T("Clé ou agent SSH"), L.T("Mot de passe") };
		var combo = new ComboBox
		{
			Style = (Style)FindResource("Sheet.PopUp"),
			ItemsSource = options,
			Name = "AuthBox",
			HorizontalAlignment = HorizontalAlignment.Right,
			MinWidth = 150,
			SelectedIndex = _passwordMode ? 1 : 0
		};
		combo.SelectionChanged += (_, _) =>
		{
			var password = combo.SelectedIndex == 1;
			// Ignores selections that do not change the mode.
			if (password == _passwordMode) return;
			_passwordMode = password;
			if (password)
			{
				// Restores the remembered credential; with none remembered, the new-password box
				// is shown.
				_tunnel.CredentialId = _lastCredential;
				_newPassword = _lastCredential is null;
			}
			else
			{
				// Keeps the older remembered id when the tunnel currently has none.
				_lastCredential = _tunnel.CredentialId ?? _lastCredential;
				_tunnel.CredentialId = null;
				_newPassword = false;
			}
			// Deferred so the combo raising this event is not removed by Build while its own
			// handler runs.
			Dispatcher.BeginInvoke(Build);
		};
		return combo;
	}

	// The user ssh receives: the typed one, else the chosen credential's.
	private string EffectiveUser => _tunnel.SshUser.Length > 0
		? _tunnel.SshUser
		: _credentials.Get(_tunnel.CredentialId)?.Username ?? "";

	/// <summary>
	/// Choices are "new password" (null id), then each stored credential, then an extra entry for
	/// an id missing from the store. Selection prefers new password, then that missing entry, then
	/// the matching credential, else the first choice.
	/// </summary>
	private FrameworkElement CredentialPicker()
	{
		var choices = new List<Choice> { new(L.T("Nouveau mot de passe…"), null) };
		choices.AddRange(_credentials.Credentials.Select(c => new Choice(c.Label, c.Id)));
		Choice? unresolved = null;
		if (_tunnel.CredentialId is { } selected && _credentials.Get(selected) is null)
		{
			unresolved = new Choice(L.T("Demandé au démarrage"), selected);
			choices.Add(unresolved);
		}

		var combo = new ComboBox
		{
			Style = (Style)FindResource("Sheet.PopUp"),
			ItemsSource = choices,
			Name = "CredentialBox",
			HorizontalAlignment = HorizontalAlignment.Right,
			MinWidth = 150,
			MaxWidth = 240,
			SelectedItem = _newPassword ? choices[0] : unresolved ?? choices.FirstOrDefault(c => c.Credential == _tunnel.CredentialId) ?? choices[0]
		};
		combo.SelectionChanged += (_, _) =>
		{
			if (combo.SelectedItem is not Choice choice) return;
			var isNew = choice.Credential is null;
			// Skips selections that change neither the mode nor the chosen id.
			if (isNew == _newPassword && choice.Credential == _tunnel.CredentialId) return;
			_newPassword = isNew;
			_tunnel.CredentialId = choice.Credential;
			Dispatcher.BeginInvoke(Build);
		};

		var manage = SheetParts.Button(L.T("Gérer…"), null, "ManageCredentials");
		manage.Margin = new Thickness(10, 0, 0, 0);
		manage.Click += async (_, _) =>
		{
			// Waits for the credentials window to close, then rebuilds so the list and notes
			// reflect its changes.
			await new CredentialsWindow(Owner, _credentials).ShowAsync();
			Build();
		};
		var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		panel.Children.Add(combo);
		panel.Children.Add(manage);
		return panel;
	}

	private DockPanel KeyField()
	{
		// An empty path leaves ssh to the agent, as the placeholder says.
		var (grid, box) = GroupedForm.Field(_tunnel.PrivateKeyPath, L.T("vide = agent SSH"), name: "KeyBox");
		box.TextChanged += (_, _) =>
		{
			_tunnel.PrivateKeyPath = box.Text;
			_touched.Add("KeyPath");
			Update();
		};
		var browse = SheetParts.Button(L.T("Parcourir…"), null, "BrowseKey");
		browse.Margin = new Thickness(12, 0, 0, 0);
		browse.Click += (_, _) =>
		{
			// Open in the user's ssh directory, not whatever the last
			// save dialog left behind.
			var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
			var dialog = new Microsoft.Win32.OpenFileDialog { Title = L.T("Clé privée") };
			if (Directory.Exists(ssh)) dialog.InitialDirectory = ssh;
			// Setting Text raises TextChanged, which stores the path and revalidates.
			if (dialog.ShowDialog(Owner) == true) box.Text = dialog.FileName;
		};
		var row = new DockPanel();
		DockPanel.SetDock(browse, Dock.Right);
		row.Children.Add(browse);
		row.Children.Add(grid);
		return row;
	}

	// The password box with a hint shown while it is empty.
	private Grid NewPasswordField()
	{
		(_password.Parent as Panel)?.Children.Remove(_password);
		// Ignores hit testing so clicks reach the password box sharing its cell.
		var hint = new TextBlock
		{
			Text = L.T("enregistré dans le coffre"),
			Foreground = SheetParts.Tertiary,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false,
			Margin = new Thickness(0, 0, 2, 0)
		};
		// This local Update only toggles the hint; it shadows the class's Update.
		void Update()
		{
			// Disposed right after reading the length.
			using var text = _password.SecurePassword;
			hint.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		}
		_password.PasswordChanged += (_, _) => Update();
		Update();
		var grid = new Grid();
		grid.Children.Add(hint);
		grid.Children.Add(_password);
		return grid;
	}

	/// <summary>
	/// ToString returns Label, which the ComboBox displays for each choice.
	/// </summary>
	private sealed record Choice(string Label, Guid? Credential = null)
	{
		public override string ToString() => Label;
	}

	/// <summary>
	/// True when the password box holds at least one character.
	/// </summary>
	private bool PasswordTyped
	{
		get
		{
			using var secure = _password.SecurePassword;
			return secure.Length > 0;
		}
	}

	/// <summary>One entry per invalid field, keyed by the field.</summary>
	private List<(string Key, string Problem)> Problems()
	{
		// Messages name group and field, e.g. "Serveur SSH › Hôte".
		string Bad(string group, string field) => L.F("%@ : valeur manquante ou invalide.", group + " › " + field);
		string BadPort(string group) => L.F("%@ : indiquez un port entre 1 et 65535.", group + " › " + L.T("Port"));

		var problems = new List<(string, string)>();
		var t = _tunnel;
		var server = L.T("Serveur SSH");
		var listen = t.Kind == TunnelKind.Remote ? L.T("Écoute sur le serveur SSH") : L.T("Écoute sur ce PC");
		var destination = L.T("Serveur de destination");
		// The host must pass the safety check once trimmed and must also have no surrounding
		// whitespace.
		if (!SessionSafety.IsSafeToken(t.SshHost.Trim()) || t.SshHost != t.SshHost.Trim()) problems.Add(("SshHost", Bad(server, L.T("Hôte"))));
		if (t.SshPort is < 1 or > 65535) problems.Add(("SshPort", BadPort(server)));
		// A typed user must be safe; with none typed, password mode still needs a user from the
		// chosen credential.
		if (t.SshUser.Length > 0 && !SessionSafety.IsSafeUser(t.SshUser)) problems.Add(("SshUser", Bad(server, L.T("Utilisateur"))));
		else if (_passwordMode && EffectiveUser.Length == 0) problems.Add(("SshUser", L.T("Indiquez l'utilisateur du serveur SSH.")));
		if (!_passwordMode && t.PrivateKeyPath.Length > 0 && !SessionSafety.IsSafePath(t.PrivateKeyPath)) problems.Add(("KeyPath", Bad(L.T("Authentification"), L.T("Clé privée"))));
		// Only a new password must be typed; a stored credential supplies its own.
		if (_passwordMode && _newPassword && !PasswordTyped) problems.Add(("Password", L.T("Saisissez le mot de passe à ranger dans le coffre.")));
		if (t.Kind != TunnelKind.Remote && !SessionSafety.IsSafeToken(t.ListenHost)) problems.Add(("ListenHost", Bad(listen, L.T("Adresse"))));
		if (t.ListenPort is < 1 or > 65535) problems.Add(("ListenPort", BadPort(listen)));
		if (t.Kind != TunnelKind.DynamicProxy)
		{
			if (!SessionSafety.IsSafeToken(t.DestinationHost)) problems.Add(("DestinationHost", Bad(destination, L.T("Hôte"))));
			if (t.DestinationPort is < 1 or > 65535) problems.Add(("DestinationPort", BadPort(destination)));
		}
		// Falls back to the tunnel's own validity check; the empty key matches no label, so
		// nothing turns red.
		if (problems.Count == 0 && !t.IsValid) problems.Add(("", L.T("Les réglages de ce tunnel ne sont pas valides.")));
		return problems;
	}

	/// <summary>
	/// Example: listen "localhost" and 8080 give "localhost:8080" in the Local and proxy
	/// explanations; Remote shows only the port.
	/// </summary>
	private void Update()
	{
		var listen = _tunnel.ListenHost + ":" + N(_tunnel.ListenPort);
		var destination = _tunnel.DestinationHost + ":" + N(_tunnel.DestinationPort);
		_explanation.Text = _tunnel.Kind switch
		{
			TunnelKind.Local => L.F("Les clients de ce PC se connectent à %@ ; le trafic ressort du serveur SSH vers %@.", listen, destination),
			TunnelKind.Remote => L.F("Le serveur SSH écoute sur son port %@ et renvoie le trafic vers %@, vu depuis ce PC.", N(_tunnel.ListenPort), destination),
			_ => L.F("Ce PC ouvre un proxy SOCKS sur %@ : toute application qui l'utilise sort par le serveur SSH.", listen)
		};
		// Any edit dismisses an earlier save error.
		_saveError = "";
		ShowProblem();
		if (_nameHint is not null) _nameHint.Text = _tunnel.Summary;
	}

	private void ShowProblem()
	{
		var problems = Problems();
		_save.IsEnabled = problems.Count == 0;
		// A label turns red only when its field both has a problem and has been touched.
		foreach (var (key, label) in _labels)
			label.Foreground = problems.Any(p => p.Key == key) && _touched.Contains(key)
				? AppTheme.Brush("Sys.Red")
				: SheetParts.Label;

		if (_saveError.Length > 0)
		{
			_problem.Text = _saveError;
			_problem.Foreground = AppTheme.Brush("Sys.Red");
		}
		else if (problems.Count > 0)
		{
			// The first problem of a touched field comes first.
			var shown = problems.FirstOrDefault(p => _touched.Contains(p.Key));
			// With no touched field at fault, FirstOrDefault yields a default tuple whose Problem
			// is null; the first problem is then shown in the secondary colour.
			if (shown.Problem is null) shown = problems[0];
			_problem.Text = shown.Problem;
			_problem.Foreground = _touched.Contains(shown.Key) ? AppTheme.Brush("Sys.Red") : SheetParts.Secondary;
		}
		else
		{
			_problem.Text = "";
		}
	}

	// Culture-independent, unlike ToString()'s own CurrentCulture.
	private static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// The placeholder shows under an empty field; every edit stores the text, marks the key and
	/// revalidates.
	/// </summary>
	private System.Windows.Controls.Grid Text(string key, string value, System.Action<string> set, string name, string placeholder = "")
	{
		var (grid, box) = GroupedForm.Field(value, placeholder, name);
		box.TextChanged += (_, _) => { set(box.Text); _touched.Add(key); Update(); };
		return grid;
	}

	// Digits only; anything unparsable saves as port 0, which validation rejects.
	private System.Windows.Controls.Grid Port(string key, int value, System.Action<int> set, string name)
	{
		// The port is shown in invariant digits, with no placeholder.
		var (grid, box) = GroupedForm.Field(N(value), "", name);
		SheetInput.DigitsOnly(box);
		// NumberStyles.None rejects signs and separators; "" or an overflowing "99999999999"
		// becomes 0, while "70000" parses and fails the range check.
		box.TextChanged += (_, _) => { set(int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0); _touched.Add(key); Update(); };
		return grid;
	}
}
