using Priritro.Core.Launch;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// The network commands of the Tools menu, each run in a terminal tab through Windows PowerShell:
/// the host is asked at the prompt and handed to the command as a value, never as code.
/// </summary>
public static class NetworkTools
{
    public enum Tool { Ping, Traceroute, Lookup, Ports }

    public static string Title(Tool tool) => tool switch
    {
        Tool.Ping => "Ping",
        Tool.Traceroute => "Traceroute",
        Tool.Lookup => L.T("Recherche DNS"),
        _ => L.T("Ports en écoute"),
    };

    public static LaunchSpec Launch(Tool tool)
    {
        string ask = "$h = Read-Host '" + L.T("Hôte ou adresse").Replace("'", "''") + "'; ";
        string command = tool switch
        {
            Tool.Ping => ask + "ping.exe -n 10 $h",
            Tool.Traceroute => ask + "tracert.exe $h",
            Tool.Lookup => ask + "Resolve-DnsName $h | Format-Table -AutoSize",
            _ => "Get-NetTCPConnection -State Listen | Sort-Object LocalPort | Format-Table LocalAddress, LocalPort, OwningProcess, " +
                 "@{n='Process';e={(Get-Process -Id $_.OwningProcess -ErrorAction SilentlyContinue).ProcessName}} -AutoSize",
        };
        var shell = SshLaunch.LocalShell();
        return new LaunchSpec(shell.FileName, ["-NoLogo", "-NoExit", "-Command", command], shell.Environment);
    }
}
