using Priritro.Core.Rdp;
using Priritro.Core.Sessions;

namespace Priritro.Core.Tests.Rdp;

public class RdpConnectPlanTests
{
    [Fact]
    public void ThePlanFollowsTheOptionsStoredInTheSessionGatewayIncluded()
    {
        var session = Session.New(SessionType.Rdp, "");
        session.Host = "rdp.example";
        var options = RdpOptions.Read(session);
        options.Resolution = "1280x720";
        options.Audio = RdpAudio.Remote;
        options.RedirectDrives = true;
        options.Gateway = " gw.example:8443 ";
        options.GatewayMode = RdpGatewayMode.ExceptLocal;
        options.GatewaySeparateCredentials = true;
        options.GatewayUser = "gwuser";
        options.GatewayDomain = "CORP";
        options.WriteTo(session);

        var stored = RdpOptions.Read(session);
        var plan = RdpConnectPlan.For(session, stored, "rdp.example", stored.EffectivePort(session.Port), "dave", "CORP",
            hasPassword: false, (1001, 700), 150, ["C:", "E:", "E:", "z:"], multiMonitor: false);

        Assert.Equal(("gw.example", 8443), stored.GatewayEndpoint);
        Assert.Equal((1280, 720, true, false), (plan.DesktopWidth, plan.DesktopHeight, plan.SmartSizing, plan.FitWindow));
        Assert.Equal((1u, 140u), (plan.AudioRedirectionMode, plan.DeviceScaleFactor));
        Assert.Equal(["E:"], plan.Drives);
        Assert.Equal(new RdpGatewayPlan("gw.example:8443", 2, 0, "gwuser", "CORP"), plan.Gateway);
        Assert.True(plan.NeedsPassword);
    }

    [Fact]
    public void WithoutOptionsTheDesktopFitsTheWindowAndAHyperVMachineGoesToItsConsole()
    {
        var session = Session.New(SessionType.Rdp, "");
        session.Host = "hv.example";
        var options = RdpOptions.Read(session);

        var plain = RdpConnectPlan.For(session, options, "hv.example", options.EffectivePort(0), "", "", true, (1001, 90), 100, ["E:"], false);
        options.HyperVMachineId = "0E5D2C3A-1111-2222-3333-444455556666";
        var console = RdpConnectPlan.For(session, options, "hv.example", options.EffectivePort(0), "", "", true, (1001, 90), 100, [], false);

        Assert.Equal((1000, RdpConnectPlan.MinSize, true, 3389), (plain.DesktopWidth, plain.DesktopHeight, plain.FitWindow, plain.Port));
        Assert.Equal((0u, false), (plain.AudioRedirectionMode, plain.NeedsPassword));
        Assert.Empty(plain.Drives);
        Assert.Null(plain.Gateway);
        Assert.True(plain.NegotiateSecurityLayer);
        Assert.Equal((2179, false, options.HyperVMachineId), (console.Port, console.NegotiateSecurityLayer, console.Pcb));
        Assert.Null(RdpConnectPlan.Check(session));
        session.Host = " ";
        Assert.NotNull(RdpConnectPlan.Check(session));
    }
}
