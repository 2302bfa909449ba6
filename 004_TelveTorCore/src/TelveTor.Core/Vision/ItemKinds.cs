namespace TelveTor.Core.Vision;

/// <summary>
/// Item kinds for spoken commands: maps spoken words to an item label or a kind, and specific
/// items to the kind they belong to.
/// </summary>
public static class ItemKinds
{
    public static readonly IReadOnlyList<string> Kinds =
    [
        "food", "medical", "ammo", "weapon", "melee", "tool",
        "resource", "component", "clothing", "explosive", "building"
    ];

    /// <summary>
    /// Keys are case-insensitive. Multi-word keys such as "metal frags" match only the whole
    /// trimmed phrase, with single inner spaces.
    /// </summary>
    static readonly Dictionary<string, string> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["food"] = "food", ["foods"] = "food", ["snacks"] = "food", ["snack"] = "food", ["eats"] = "food",
        ["medical"] = "medical", ["meds"] = "medical", ["medicine"] = "medical", ["heals"] = "medical",
        ["healing"] = "medical",
        ["ammo"] = "ammo", ["ammunition"] = "ammo", ["bullets"] = "ammo",
        ["weapon"] = "weapon", ["weapons"] = "weapon", ["gun"] = "weapon", ["guns"] = "weapon",
        ["melee"] = "melee", ["tool"] = "tool", ["tools"] = "tool",
        ["resource"] = "resource", ["resources"] = "resource", ["materials"] = "resource", ["mats"] = "resource",
        ["component"] = "component", ["components"] = "component", ["comps"] = "component", ["parts"] = "component",
        ["clothing"] = "clothing", ["clothes"] = "clothing", ["armor"] = "clothing", ["armour"] = "clothing",
        ["explosive"] = "explosive", ["explosives"] = "explosive", ["boom"] = "explosive",
        ["building"] = "building", ["deployables"] = "building",
        // common labels are also words
        ["wood"] = "wood", ["stone"] = "stone", ["stones"] = "stone", ["metal"] = "metal", ["metal frags"] = "metal", ["frags"] = "metal",
        ["sulfur"] = "sulfur", ["ore"] = "ore", ["scrap"] = "scrap", ["cloth"] = "cloth", ["leather"] = "leather",
        ["fuel"] = "fuel", ["low grade"] = "fuel", ["charcoal"] = "charcoal", ["gunpowder"] = "gunpowder",
        ["fat"] = "fat", ["bones"] = "bones", ["hqm"] = "hqm", ["arrows"] = "arrows", ["shells"] = "shells",
        ["rockets"] = "rockets", ["beans"] = "beans", ["tuna"] = "tuna", ["corn"] = "corn", ["pumpkin"] = "pumpkin",
        ["pumpkins"] = "pumpkin", ["berries"] = "berries", ["mushrooms"] = "mushrooms", ["apples"] = "apples",
        ["meat"] = "meat", ["fish"] = "fish", ["jars"] = "jars", ["water"] = "water", ["bandages"] = "bandages",
        ["syringes"] = "syringes", ["medkits"] = "medkits", ["rope"] = "rope", ["tarp"] = "tarp",
        ["gears"] = "gears", ["pipes"] = "pipes", ["springs"] = "springs", ["blades"] = "blades",
        ["sheet metal"] = "sheet metal", ["tech trash"] = "tech trash", ["road signs"] = "road signs"
    };

    /// <summary>
    /// Keys are the labels Words produces, so "frags" reaches "metal" and then "resource".
    /// </summary>
    static readonly Dictionary<string, string> KindOfItem = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wood"] = "resource", ["stone"] = "resource", ["metal"] = "resource", ["sulfur"] = "resource",
        ["ore"] = "resource", ["scrap"] = "resource", ["cloth"] = "resource", ["leather"] = "resource",
        ["fuel"] = "resource", ["charcoal"] = "resource", ["gunpowder"] = "resource", ["fat"] = "resource", ["bones"] = "resource", ["hqm"] = "resource",
        ["arrows"] = "ammo", ["shells"] = "ammo", ["rockets"] = "ammo",
        ["beans"] = "food", ["tuna"] = "food", ["corn"] = "food", ["pumpkin"] = "food", ["berries"] = "food",
        ["mushrooms"] = "food", ["apples"] = "food", ["meat"] = "food", ["fish"] = "food", ["jars"] = "food", ["water"] = "food",
        ["bandages"] = "medical", ["syringes"] = "medical", ["medkits"] = "medical",
        ["rope"] = "component", ["tarp"] = "component", ["gears"] = "component", ["pipes"] = "component",
        ["springs"] = "component", ["blades"] = "component", ["sheet metal"] = "component",
        ["tech trash"] = "component", ["road signs"] = "component"
    };

    /// <summary>Everything that can be spoken, kinds and specific items; each maps to a label.</summary>
    public static IEnumerable<string> SpokenWords => Words.Keys;

    /// <summary>The label a spoken word stands for; the kind itself when the word names a kind.</summary>
    public static string? Label(string? word) => word is null ? null : Words.GetValueOrDefault(word.Trim());

    /// <summary>
    /// Kinds with no items in KindOfItem, such as "tool", match only labels that are themselves
    /// that kind.
    /// </summary>
    public static bool IsKind(string label) => Kinds.Contains(label, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A kind is its own kind. An unknown label gives null.
    /// </summary>
    public static string? KindOf(string label) =>
        IsKind(label) ? label.ToLowerInvariant() : KindOfItem.GetValueOrDefault(label);

    /// <summary>
    /// Does a label satisfy a spoken word? Kinds match by category, specific items by name, case
    /// folded — 'resource' asks for the kind, 'scrap' for that item.
    /// </summary>
    public static bool Matches(string spoken, string itemLabel)
    {
        // A word outside the table falls back to its own trimmed, lower-case form, so it can still
        // match a label of the same name.
        var word = Label(spoken) ?? spoken.Trim().ToLowerInvariant();
        return IsKind(word)
            ? string.Equals(KindOf(itemLabel), word, StringComparison.OrdinalIgnoreCase)
            : string.Equals(word, itemLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>'scrap (resource)' for specific items that belong to a broader kind.</summary>
    public static string Describe(string label)
    {
        var kind = KindOf(label);
        // Unknown labels and kinds come back unchanged, with no suffix.
        return kind is null || string.Equals(kind, label, StringComparison.OrdinalIgnoreCase)
            ? label
            : $"{label} ({kind})";
    }
}
