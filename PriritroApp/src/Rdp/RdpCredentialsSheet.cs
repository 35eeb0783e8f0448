/*
 * Shows a sheet that asks for a remote-desktop user, domain and password, with an option to
 * remember the password. The constructor picks the title and message from the gateway and retry
 * flags and builds the form. Accept is the only place Result is set, so AskAsync returns null when
 * the sheet is closed any other way, such as with Annuler. Accept reads the typed values, then
 * empties the password box and closes the sheet.
 */
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.Rdp;

/// <summary>
/// Demande les identifiants RD dans une feuille Priritro. Le mot de passe saisi est
/// rendu avec le choix de la case « Mémoriser ».
/// </summary>
public sealed class RdpCredentialsSheet : SheetContent {
	private readonly TextBox _user;
	private readonly TextBox _domain;
	private readonly PasswordBox _password;
	private readonly CheckBox _remember;

	/// <summary>Identifiants saisis ; <c>null</c> si l’utilisateur a annulé.</summary>
	public RdpTypedCredentials? Result { get; private set; }

	public RdpCredentialsSheet(Window owner, string host, string user, string domain,
		bool retry, bool gateway, bool canRemember) {
		Owner = owner;
		SheetSize = new Size((double)FindResource("Alert.Width"), double.NaN);
		BackgroundKey = "Mac.AlertBackground";
		HasShadow = true;
		RimKey = "Mac.AlertRim";
		// Four titles are possible: for example, gateway false and retry true gives "Identifiants
		// refusés par %@" with the host filled in, while gateway true and retry false gives
		// "Passerelle RD %@".
		Title = gateway
			? (retry ? L.F("Identifiants refusés par la passerelle %@", host) : L.F("Passerelle RD %@", host))
			: (retry ? L.F("Identifiants refusés par %@", host) : L.F("Connexion à %@", host));
		var message = gateway
			? (retry ? L.T("Saisissez de nouveau vos identifiants pour la passerelle.")
				: L.T("Saisissez les identifiants demandés par la passerelle pour ouvrir la connexion."))
			: (retry ? L.T("Saisissez de nouveau vos identifiants Windows.")
				: L.T("Saisissez vos identifiants Windows pour ouvrir la session."));

		var stack = new StackPanel { Margin = new Thickness(22, 26, 18, 16) };
		stack.Children.Add(new PriritroTile {
			Width = 52, Height = 52,
			HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4.5, 0, 0, 0),
		});
		stack.Children.Add(new TextBlock {
			Name = "AlertTitle", Text = Title, FontSize = Typo.Body,
			FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 22, 0, 0),
		}.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));
		stack.Children.Add(new TextBlock {
			Name = "AlertMessage", Text = message, FontSize = Typo.Body,
			TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 14, 0),
		}.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));

		_user = new TextBox { Name = "RdpUser", Text = user };
		_domain = new TextBox { Name = "RdpDomain", Text = domain };
		stack.Children.Add(Field(_user, L.T("Utilisateur"), 25));
		stack.Children.Add(Field(_domain, L.T("Domaine (facultatif)"), 8));
		_password = new PasswordBox { Name = "RdpPassword", Style = (Style)FindResource("Alert.PasswordBox") };
		stack.Children.Add(Field(_password, L.T("Mot de passe"), 8));

		// When canRemember is false the box is disabled and cannot be ticked, so Accept reports
		// false for the remember flag.
		_remember = new CheckBox {
			Name = "RdpRemember", Margin = new Thickness(-6, 8.5, 0, 0),
			IsEnabled = canRemember,
			Content = new TextBlock {
				Text = L.T("Mémoriser le mot de passe dans le coffre"),
				TextWrapping = TextWrapping.Wrap, FontSize = Typo.Body,
			},
		};
		_remember.SetResourceReference(StyleProperty, "Alert.CheckBox");
		// The visible label is a wrapped TextBlock, so the same text is also set as the automation
		// name for screen readers.
		AutomationProperties.SetName(_remember, L.T("Mémoriser le mot de passe dans le coffre"));
		stack.Children.Add(_remember);

		var connect = SheetParts.Button(L.T("Se connecter"), onClick: Accept, style: "AlertPrimary", isDefault: true);
		var skip = SheetParts.Button(L.T("Annuler"), onClick: () => Close(false), style: "AlertSecondary");
		connect.Style = (Style)FindResource("Alert.DefaultButton");
		skip.Style = (Style)FindResource("Alert.Button");
		foreach (var b in new[] { connect, skip }) {
			b.HorizontalAlignment = HorizontalAlignment.Stretch;
		}
		// The three columns put Annuler on the left and Se connecter on the right, with a fixed
		// 7.5 gap between them. Both stretch to share the remaining width equally.
		var buttons = new Grid { Margin = new Thickness(8, 15.5, 11.5, 0) };
		buttons.ColumnDefinitions.Add(new ColumnDefinition());
		buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7.5) });
		buttons.ColumnDefinitions.Add(new ColumnDefinition());
		buttons.Children.Add(skip);
		Grid.SetColumn(connect, 2);
		buttons.Children.Add(connect);
		stack.Children.Add(buttons);

		Content = stack;
		DefaultButton = connect;
		CancelButton = skip;
		// If a user name is already filled in, focus goes straight to the password; otherwise it
		// goes to the user field.
		InitialFocus = user.Length != 0 ? _password : _user;
	}

	/// <summary>Champ en style sheet avec invite flottante.</summary>
	private static Grid Field(Control box, string placeholder, double top) {
		if (box is TextBox tb) {
			tb.Style = (Style)Application.Current.FindResource("Alert.TextBox");
		}
		AutomationProperties.SetName(box, placeholder);
		var hint = new TextBlock {
			Text = placeholder, IsHitTestVisible = false,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(7, 0, 0, 0), FontSize = Typo.Body,
		}.Themed(TextBlock.ForegroundProperty, "Mac.AlertPlaceholder");
		// The hint shows only while its field is empty, whether that is the text or the secure
		// password. Any other control type always hides the hint.
		void Sync() => hint.Visibility = (box is TextBox t ? t.Text.Length == 0
			: box is PasswordBox p ? p.SecurePassword.Length == 0 : false)
			? Visibility.Visible : Visibility.Collapsed;
		if (box is TextBox tb2) {
			tb2.TextChanged += (_, _) => Sync();
		}
		if (box is PasswordBox pb) {
			pb.PasswordChanged += (_, _) => Sync();
		}
		// The first call sets the hint for text already present, so a prefilled user name hides
		// its hint from the start.
		Sync();
		var row = new Grid { Margin = new Thickness(-6, top, -1, 0) };
		row.Children.Add(box);
		// The hint is added after the box, so it draws over it. IsHitTestVisible false lets clicks
		// pass through to the field.
		row.Children.Add(hint);
		return row;
	}

	private void Accept() {
		// User and domain are trimmed, so " alice " becomes "alice".
		Result = new RdpTypedCredentials(
			_user.Text.Trim(), _domain.Text.Trim(),
			SecureInput.PasswordBytes(_password), _remember.IsChecked == true);
		// The password bytes are read above before the box is cleared, so clearing must come after
		// building Result.
		_password.Clear();
		Close(true);
	}

	public async Task<RdpTypedCredentials?> AskAsync() {
		await ShowAsync();
		return Result;
	}
}
