using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Terminal.Wpf;

namespace Priritro.App.Terminal;

/// <summary>
/// Ce que <see cref="TerminalControl"/> choisit de ne pas exposer, lu par réflexion.
/// </summary>
/// <remarks>
/// <para>
/// Le défilement s'observe par l'événement <c>TerminalScrolled</c> et se commande par
/// <c>UserScroll</c>.
/// </para>
/// <para>
/// L'état de la sélection est lu dans le terminal natif par
/// <c>TerminalIsSelectionActive</c>.
/// </para>
/// </remarks>
internal static class TerminalControlAccess
{
    /// <summary>
    /// NonPublic is included because these members are not public.
    /// </summary>
    private const BindingFlags Instance =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// A missing export throws EntryPointNotFoundException at call time, which IsSelectionActive
    /// catches.
    /// </summary>
    [DllImport("Microsoft.Terminal.Control.dll", EntryPoint = "TerminalIsSelectionActive")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool TerminalIsSelectionActive(nint terminal);

    /// <summary>
    /// These lookups are null when the member is absent, and each method then returns false.
    /// </summary>
    private static readonly EventInfo? Scrolled =
        typeof(TerminalContainer).GetEvent("TerminalScrolled", Instance);

    private static readonly MethodInfo? Scroll = typeof(TerminalContainer)
        .GetMethod("UserScroll", Instance, binder: null, [typeof(int)], modifiers: null);

    private static readonly FieldInfo? NativeTerminal =
        typeof(TerminalContainer).GetField("terminal", Instance);

    public static bool OnScrolled(TerminalContainer container,
        EventHandler<(int oldViewTop, int oldViewBottom, int newViewTop)> handler)
    {
        // L'inscription utilise la méthode d'ajout générée par le compilateur.
        var add = Scrolled?.GetAddMethod(true);
        // The handler is added only if the delegate type matches exactly, since any other type
        // would make Invoke throw.
        if (add is null || Scrolled!.EventHandlerType != typeof(EventHandler<(int, int, int)>))
            return false;

        add.Invoke(container, [handler]);
        return true;
    }

    public static bool IsSelectionActive(TerminalContainer container)
    {
        // A missing field, a value that is not nint, or a zero handle all report no selection.
        if (NativeTerminal?.GetValue(container) is not nint { } native || native == nint.Zero)
            return false;

        try { return TerminalIsSelectionActive(native); }
        catch (EntryPointNotFoundException) { return false; }
    }

    public static bool ScrollTo(TerminalContainer container, int viewTop)
    {
        if (Scroll is null)
            return false;

        Scroll.Invoke(container, [viewTop]);
        // True means only that the call was made.
        return true;
    }
}
