using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Priritro.Core.Capture;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>Common surface of a packet capture backend driven by the capture view.</summary>
internal interface ICaptureSource : IDisposable
{
    CapturePhase Phase { get; }
    bool IsBusy { get; }
    string Message { get; }
    bool MessageIsError { get; }
    IReadOnlyList<DecodedPacket> Packets { get; }
    CaptureAnalysis Analysis { get; }
    TimeSpan Elapsed { get; }
    string StatusLine();
    /// <summary>
    /// Changed carries no arguments, so handlers re-read Phase, Packets, Message and the other
    /// members to find out what changed.
    /// </summary>
    event Action Changed;
    Task StartAsync(CaptureFilter filter);
    void Stop();
    Task OpenAsync(string path);
    int Save(string path);
    void Clear();
    byte[] BytesOf(DecodedPacket packet);
    void ShutDown();
}

/// <summary>Common surface for tab-strip pages: a Welcome page and one per session.</summary>
public interface IPageTab
{
    /// <summary>
    /// This is null for the Welcome page; only session pages carry a Session.
    /// </summary>
    Session? Session { get; }
    int Number { get; }
    string Title { get; set; }
    bool IsRunning { get; }
    Visibility Visibility { get; set; }
    void Restart();
    void Shutdown();
    /// <summary>Move keyboard focus into the page content (SSH pages focus their terminal).</summary>
    void FocusContent();
}

/// <summary>Common surface for a session page that can be torn off into its own window (MobaXterm
/// "Unlock" / multi-monitor sessions). Both <c>SshTabPage</c> and <c>RdpTabPage</c> implement it.</summary>
public interface IDetachableTab
{
    /// <summary>The page's root element — what gets reparented between windows.</summary>
    System.Windows.FrameworkElement View { get; }
    int Number { get; }
    /// <summary>Current title, without the leading tab number (the container adds <c>"{Number}: "</c>).</summary>
    string Title { get; }
    /// <summary>Title for the container's own header (the grip strip), as-is. SSH pages keep the tab's
    /// "n: title" form — several tabs may share a session title once secondary exec channels spawn.</summary>
    string HeaderTitle { get; }
    string Symbol { get; }
    /// <summary>Theme tint key (<c>"Ssh"</c> / <c>"Rdp"</c>) for restyling the page's accents.</summary>
    string TintKey { get; }
    bool IsRunning { get; }
    /// <summary>Called after the view has been reparented into a new host window so the page can
    /// resubscribe anything window-bound (focus handlers, live image source). Idempotent.</summary>
    void MovedToWindow();
}

/// <summary>
/// If any of these enums is stored by its numeric value, appending a member keeps existing values,
/// while reordering changes what stored numbers mean.
/// </summary>
public enum SideMode { Sessions, Macros, Sftp }
public enum RowKind { Header, Hint, Folder, Session, Note, Action }
public enum ImportKind { Archive, MobaXterm, Termius, Rdp, Vnc }
/// <summary>
/// None is declared first, so default(WelcomeChoice) is None and an unset choice reads as nothing
/// picked.
/// </summary>
public enum WelcomeChoice { None, ImportMobaXterm, ImportTermius, NewSession, LocalTerminal }
