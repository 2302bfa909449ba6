using TelveTor.Core.Engine;
using TelveTor.Core.Model;
using TelveTor.Windows.Input;

namespace TelveTor.Tests.Windows;

public sealed class KeyboardMouseOutputTests
{
    [Theory]
    [InlineData("Space", "20:39")]
    [InlineData("t", "54:14")]
    [InlineData("0", "30:0B")]
    [InlineData("F13", "7C:64")]
    [InlineData("F24", "87:76")]
    [InlineData("Numpad5", "65:4C")]
    [InlineData("RightCtrl", "A3:1D+")]                       // extended: the right-hand key, not the left
    [InlineData("Up", "26:48+")]
    [InlineData("LeftCtrl + C", "A2:1D 43:2E")]                // a chord, pressed in the order written
    [InlineData("MouseMiddle", "04:00")]
    public void Key_names_map_to_the_scan_codes_games_read(string name, string expected)
    {
        var codes = KeyboardMouseOutput.Codes(name)!;
        Assert.Equal(expected, string.Join(" ", codes.Select(c => $"{c.VirtualKey:X2}:{c.ScanCode:X2}" + (c.Extended ? "+" : ""))));
        Assert.Equal(name.StartsWith("Mouse"), codes[0].IsMouse);
    }

    [Fact]
    public void It_handles_only_names_it_knows_so_a_slot_reaches_just_the_keys_that_exist()
    {
        var keyboard = new KeyboardMouseOutput();
        foreach (var name in new[] { "F0", "F25", "F61", "LeftCtrl+", "", "Banana", "{n}" })
            Assert.False(keyboard.CanHandle(new(null, name)), name);
        Assert.False(keyboard.CanHandle(new("cross", null)));

        var function = new ActionSpec { Type = ActionType.Tap, Control = new(null, "F{n}") };
        Assert.Equal(Enumerable.Range(1, 24), CommandReach.Numbers(function, "n", new Profile(), [keyboard]));
    }
}
