using Priritro.Core.Settings;

namespace PriritroCore.Tests.Settings;

public class ShortcutMapTests
{
    [Fact]
    public void RebindingStoresTheNewComboAndRefusesReservedOrTakenOnes()
    {
        var map = new ShortcutMap();
        var combo = KeyCombo.Of("j", ctrl: true, shift: true);

        Assert.Same(ShortcutOutcome.Done, map.Assign(combo, ShortcutAction.NewSession));
        Assert.Equal(combo, map.Combo(ShortcutAction.NewSession));

        Assert.Equal(ShortcutRefusal.Reserved, map.Assign(KeyCombo.Of("c", ctrl: true), ShortcutAction.KeyManager).Refusal);
        var taken = map.Assign(combo, ShortcutAction.KeyManager);
        Assert.Equal((ShortcutRefusal.Conflict, ShortcutAction.NewSession), (taken.Refusal, taken.Owner));
        Assert.Equal(KeyCombo.Of("k", ctrl: true, shift: true), map.Combo(ShortcutAction.KeyManager));
    }

    [Theory]
    [InlineData("e", true, false, true, ShortcutRefusal.AltGr)]
    [InlineData("f5", false, true, false, ShortcutRefusal.NeedsModifier)]
    [InlineData("r", true, false, false, ShortcutRefusal.ShellKey)]
    [InlineData("r", false, false, true, ShortcutRefusal.ShellKey)]
    [InlineData("f5", false, false, true, ShortcutRefusal.None)]
    public void AppShortcutsLeaveTheShellItsKeys(string key, bool ctrl, bool shift, bool alt, ShortcutRefusal expected)
        => Assert.Equal(expected, ShortcutMap.Check(KeyCombo.Of(key, ctrl, shift, alt), ShortcutAction.NewSession));
}
