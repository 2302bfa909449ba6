using TelveTor.Core.Model;
using TelveTor.Core.Parsing;

namespace TelveTor.Tests.Core;

public sealed class ParsingTests
{
    private static readonly List<VoiceCommand> Commands =
    [
        new() { Phrase = "jump", Action = new() { Type = ActionType.Tap, Control = new("cross", "Space") } },
        new() { Phrase = "fire", Action = new() { Type = ActionType.Hold, Control = new("right two", "MouseLeft") } },
        new() { Phrase = "crouch", Holdable = true, Action = new() { Type = ActionType.Tap, Control = new("circle", "C") } },
        new() { Phrase = "hotbar {n}", Action = new() { Type = ActionType.Tap, Control = new(null, "{n}") } },
        new()
        {
            Phrase = "craft {item}", Options = new() { ["item"] = ["wood", "metal frags"] },
            Action = new() { Type = ActionType.Chat, Text = "/craft {item}" },
        },
        new() { Phrase = "jump and crouch", Action = new() { Type = ActionType.Tap, Control = new(null, "X") } },
        new() { Phrase = "weapon two", Action = new() { Type = ActionType.Tap, Control = new(null, "2") } },
    ];

    [Theory]
    [InlineData("jump", "jump")]
    [InlineData("Jump!", "jump")]
    [InlineData("hotbar five", "hotbar 5")]
    [InlineData("hotbar 12", "hotbar 12")]
    [InlineData("hotbar twenty one", "hotbar 21")]
    [InlineData("hold fire", "hold fire")]
    [InlineData("fire and hold", "hold fire")]
    [InlineData("hold crouch", "hold crouch")]
    [InlineData("hold jump", "")]
    [InlineData("stop fire", "release fire")]
    [InlineData("release fire", "release fire")]
    [InlineData("stop jump", "")]
    [InlineData("stop", "stop everything")]
    [InlineData("stop everything", "stop everything")]
    [InlineData("craft metal frags", "craft metal frags")]
    [InlineData("craft stone", "")]
    [InlineData("hotbar", "")]
    [InlineData("jump sideways", "")]
    [InlineData("jump and fire then hotbar two", "jump + fire + hotbar 2")]
    [InlineData("jump and crouch", "jump and crouch")]
    [InlineData("jump and", "")]
    public void A_spoken_phrase_is_matched_to_its_commands(string heard, string expected)
    {
        var matches = new CommandMatcher(Commands).Match(heard);
        Assert.Equal(expected, string.Join(" + ", matches));
    }

    [Fact]
    public void Slots_carry_numbers_as_digits_and_options_as_written()
    {
        var matcher = new CommandMatcher(Commands);
        Assert.Equal("7", matcher.Match("hotbar seventh")[0].Slots["n"]);
        var craft = matcher.Match("Craft Metal Frags.")[0];
        Assert.Equal(MatchKind.Execute, craft.Kind);
        Assert.Equal("metal frags", craft.Slots["item"]);
        var stop = matcher.Match("stop")[0];
        Assert.Equal(MatchKind.StopAll, stop.Kind);
        Assert.Null(stop.Command);
    }

    [Fact]
    public void Tokenize_drops_punctuation_and_keeps_slots_whole()
    {
        Assert.Equal(["don't", "shoot", "{Item}", "now"], CommandMatcher.Tokenize("  Don't, SHOOT... {Item} now?"));
        Assert.Equal(["twenty", "one"], CommandMatcher.Tokenize("twenty-one"));
    }

    [Fact]
    public void The_recognizer_phrases_have_placeholders_for_slots_and_only_the_asked_languages()
    {
        var jump = new VoiceCommand
        {
            Phrase = "jump", Languages = new() { ["es"] = ["saltar"] },
            Action = new() { Type = ActionType.Tap, Control = new(null, "Space") },
        };
        var phrases = PhraseExpander.ExpandProfile([.. Commands, jump]);
        Assert.Contains("hotbar {#}", phrases);
        Assert.Contains("craft {@wood|metal frags}", phrases);
        Assert.Contains("hold fire", phrases);
        Assert.Contains("stop fire", phrases);
        Assert.Contains("stop everything", phrases);
        Assert.Contains("saltar", phrases);
        Assert.Equal(phrases.Count, phrases.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.DoesNotContain("saltar", PhraseExpander.ExpandProfile([jump], new HashSet<string>()));
        Assert.Contains("saltar", PhraseExpander.ExpandProfile([jump], new HashSet<string> { "es" }));

        Assert.True(PhraseExpander.IsChoiceToken("{@wood|metal frags}"));
        Assert.False(PhraseExpander.IsChoiceToken("{#}"));
        Assert.Equal(["wood", "metal frags"], PhraseExpander.ChoiceValues("{@wood|metal frags}"));
        Assert.Contains("twenty one", PhraseExpander.NumberWords());
        Assert.Contains("fifth", PhraseExpander.NumberWords());
    }

    [Theory]
    [InlineData("jumb", "jump")]
    [InlineData("hot bar five", "hotbar 5")]
    [InlineData("um jump please", "jump")]
    [InlineData("jumb and fyre", "jump + fire")]
    [InlineData("open the door", "")]
    [InlineData("weapen two", "weapon two")]
    [InlineData("weapen three", "")]
    [InlineData("kraft metal frag", "craft metal frags")]
    public void A_misheard_phrase_is_matched_by_how_it_sounds(string heard, string expected)
    {
        var result = new FuzzyMatcher(Commands).Match(heard);
        Assert.Equal(expected, string.Join(" + ", result.Matches));
    }

    [Fact]
    public void A_taught_phrasing_wins_over_sound()
    {
        var aliases = new Dictionary<string, List<string>> { ["crouch"] = ["get down"] };
        var result = new FuzzyMatcher(Commands, aliases).Match("get down");
        Assert.Equal("crouch", Assert.Single(result.Matches).ToString());
    }
}
