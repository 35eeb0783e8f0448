using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Priritro.App.UI.Sheets;
using Priritro.Core.Capture;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Packet capture: a live capture on this PC (optionally limited to a host and port) or a pcap file,
/// shown packet by packet with the summary of who talked to whom, and saved as pcap.
/// </summary>
public sealed class PacketCaptureWindow : SheetContent
{
    private readonly ICaptureSource _source;
    private readonly TextBox _host = new() { Name = "CaptureHost", MinWidth = 160 };
    private readonly TextBox _port = new() { Name = "CapturePort", Width = 70 };
    private readonly Button _start;
    private readonly Button _stop;
    private readonly TextBlock _summary = SheetParts.Text("", Typo.Callout, SheetParts.Secondary);
    private readonly TextBlock _status = SheetParts.Text("", Typo.Caption, SheetParts.Secondary);
    private readonly ListBox _packets = new() { Name = "CapturePackets" };
    private readonly TextBox _hex = new() { IsReadOnly = true, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal PacketCaptureWindow(Window owner, ICaptureSource source)
    {
        Owner = owner;
        _source = source;
        SheetSize = SheetSizes.PacketCapture;
        Title = L.T("Capture du réseau");
        SheetInput.DigitsOnly(_port);
        _hex.SetResourceReference(Control.FontFamilyProperty, "MonoFont");

        _start = SheetParts.Button(L.T("Démarrer la capture"), "record.circle", "CaptureStart", primary: true);
        _start.Click += async (_, _) => await StartAsync();
        _stop = SheetParts.Button(L.T("Arrêter"), "stop.fill", "CaptureStop");
        _stop.Click += (_, _) => _source.Stop();
        var open = SheetParts.Button(L.T("Ouvrir un fichier…"), null, "CaptureOpen");
        open.Click += async (_, _) => await OpenAsync();
        var save = SheetParts.Button(L.T("Enregistrer…"), null, "CaptureSave");
        save.Click += (_, _) => Save();
        var clear = SheetParts.Button(L.T("Effacer"), null, "CaptureClear");
        clear.Click += (_, _) => _source.Clear();
        var close = SheetParts.Button(L.T("Fermer"), null, "CloseButton");
        close.Click += (_, _) => Close(true);

        var filter = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        filter.Children.Add(Labeled(L.T("Hôte"), _host));
        filter.Children.Add(Labeled(L.T("Port"), _port));
        filter.Children.Add(_start);
        filter.Children.Add(_stop);
        var footer = SyncSheetParts.ButtonRow(open, save, clear, close);

        var top = new StackPanel();
        top.Children.Add(SheetParts.Text(Title, Typo.Title3, null, FontWeights.Bold));
        top.Children.Add(filter);
        top.Children.Add(_summary);
        var bottom = new StackPanel();
        bottom.Children.Add(_hex);
        bottom.Children.Add(_status);
        bottom.Children.Add(footer);
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        _packets.Margin = new Thickness(0, 8, 0, 8);
        root.Children.Add(_packets);
        Content = root;
        CancelButton = close;
        DefaultButton = _start;

        _packets.SelectionChanged += (_, _) => ShowBytes();
        void OnChanged() => Dispatcher.BeginInvoke(Refresh);
        _source.Changed += OnChanged;
        // Closing stops a running capture and removes its files; the source ends with the sheet.
        Closed += (_, _) => { _source.Changed -= OnChanged; _source.ShutDown(); _source.Dispose(); };
        Refresh();
    }

    private static StackPanel Labeled(string label, TextBox box)
    {
        var text = SheetParts.Text(label, Typo.Callout, SheetParts.Secondary);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(0, 0, 6, 0);
        box.Margin = new Thickness(0, 0, 12, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(text);
        row.Children.Add(box);
        return row;
    }

    private async Task StartAsync()
    {
        int? port = int.TryParse(_port.Text, out int p) ? p : null;
        var filter = new CaptureFilter(_host.Text.Trim().Length == 0 ? null : _host.Text.Trim(), port);
        if (!filter.IsValid)
        {
            _status.Text = L.T("Hôte ou port invalide.");
            return;
        }
        await _source.StartAsync(filter);
    }

    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Filter = "pcap (*.pcap;*.pcapng)|*.pcap;*.pcapng|" + L.T("Tous les fichiers") + " (*.*)|*.*" };
        if (dialog.ShowDialog(Owner) == true) await _source.OpenAsync(dialog.FileName);
    }

    private void Save()
    {
        var dialog = new SaveFileDialog { Filter = "pcap (*.pcap)|*.pcap", FileName = "capture.pcap" };
        if (dialog.ShowDialog(Owner) != true) return;
        try
        {
            int count = _source.Save(dialog.FileName);
            _status.Text = L.F("%lld paquet(s) enregistré(s).", count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = SystemMessage.For(ex);
        }
    }

    private void Refresh()
    {
        bool busy = _source.IsBusy;
        _start.IsEnabled = !busy;
        _stop.IsEnabled = _source.Phase == CapturePhase.Capturing;
        _summary.Text = _source.Packets.Count == 0 ? "" : CaptureDisplay.SummarySentence(_source.Analysis);
        _status.Text = _source.Message.Length > 0 ? _source.Message : _source.StatusLine();
        _status.Foreground = _source.MessageIsError ? AppTheme.Brush("Sys.RedBrush") : SheetParts.Secondary;
        if (_packets.Items.Count != _source.Packets.Count)
            _packets.ItemsSource = _source.Packets.Select(Line).ToList();
    }

    private static string Line(DecodedPacket packet) =>
        $"{CaptureDisplay.PacketTime(packet.Time),10}  {packet.ProtocolLabel,-5}  {CaptureDisplay.FromTo(packet)}  {packet.Info}";

    private void ShowBytes()
    {
        if (_packets.SelectedIndex < 0 || _packets.SelectedIndex >= _source.Packets.Count) { _hex.Text = ""; return; }
        var bytes = _source.BytesOf(_source.Packets[_packets.SelectedIndex]);
        _hex.Text = string.Join("\n", bytes.Chunk(16).Select((row, i) => $"{i * 16:x4}  {Convert.ToHexString(row)}"));
    }
}
