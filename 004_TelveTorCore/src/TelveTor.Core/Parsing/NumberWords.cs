/*
 * Reads and writes numbers as words. English, Spanish, French, Italian, Portuguese and German
 * words are read, but only English is written. BuildWords fills the Words table once, storing
 * every key through Fold. TryParse and UnitAt fold each token the same way before looking it up,
 * so case and accents never stop a match. TryParse reads one to three tokens, and its return value
 * tells the caller how far to move. Aliases are tried only when the caller passes allowAliases.
 */
using System.Globalization;
using System.Text;

namespace TelveTor.Core.Parsing;

/// <summary>
/// Spelled-out numbers for the {n} slot: the command waits for a digit sequence,
/// and a model never writes "twenty" as one. A digit passes straight through.
/// </summary>
public static class NumberWords
{
    /// <summary>
    /// Indexed by value, 0 to 19. ToWords and BuildWords both use this table.
    /// </summary>
    private static readonly string[] Units =
        { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
          "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };

    /// <summary>
    /// Indexed by the tens digit. Entries 0 and 1 are empty because Units already covers every
    /// value below 20.
    /// </summary>
    private static readonly string[] Tens =
        { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

    /// <summary>
    /// Index equals value, so "third" sits at 3. Index 0 is empty and is skipped when the table is
    /// built.
    /// </summary>
    public static readonly string[] Ordinals =
        { "", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth" };

    /// <summary>
    /// These map common English words to digits, so they are read only on request. TryParse folds
    /// the token to lower case before this lookup.
    /// </summary>
    private static readonly Dictionary<string, int> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["won"] = 1, ["to"] = 2, ["too"] = 2, ["for"] = 4, ["ate"] = 8, ["oh"] = 0,
    };

    /// <summary>
    /// These words may stand between a tens word and a unit. They are compared after Fold, so "y"
    /// in ["veinte","y","uno"] joins the two into 21.
    /// </summary>
    private static readonly HashSet<string> Joiners = new() { "y", "et", "e", "und" };

    /// <summary>
    /// Static fields are initialized in the order they are written. This table must stay below
    /// Units, Tens and Ordinals, or BuildWords would read them as null.
    /// </summary>
    private static readonly Dictionary<string, int> Words = BuildWords();

    /// <summary>Numbers from 0 to 99 are spelled out in English. Any other number is written in digits.</summary>
    public static string ToWords(int n)
    {
        // Negative numbers and numbers above 99 keep their digits and any minus sign.
        if (n < 0 || n > 99) return n.ToString();
        if (n < 20) return Units[n];
        // For 42 this gives Tens[4] + " " + Units[2], which is "forty two". For 40 it gives just
        // "forty".
        return n % 10 != 0 ? Tens[n / 10] + " " + Units[n % 10] : Tens[n / 10];
    }

    /// <summary>
    /// Reads a number at <paramref name="start"/>. This can be digits or a word up to 99. A tens
    /// word may be followed by a unit, with or without a joiner between them. A ten may be
    /// followed by a unit from seven to nine. Returns how many tokens were read, or 0 if none.
    /// </summary>
    public static int TryParse(IReadOnlyList<string> tokens, int start, out int value, bool allowAliases = false)
    {
        value = 0;
        if (start >= tokens.Count) return 0;

        var t = Fold(tokens[start]);
        // NumberStyles.None accepts digits only, with no sign or spaces. So "-3" fails here and
        // falls through to the word lookup.
        if (int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out value)) return 1;
        if (!Words.TryGetValue(t, out value))
        {
            if (allowAliases && Aliases.TryGetValue(t, out value)) return 1;
            return 0;
        }

        // Only round tens from 20 up can take a unit. Zero and ten are excluded, and so are
        // one-word compounds such as "veintiuno", which is 21.
        if (value >= 20 && value % 10 == 0)
        {
            // ["twenty","one"] gives 21 and uses 2 tokens. UnitAt also accepts ordinals, so
            // ["twenty","first"] gives 21 as well.
            if (UnitAt(tokens, start + 1, out int u)) { value += u; return 2; }
            if (start + 2 < tokens.Count && Joiners.Contains(Fold(tokens[start + 1])) && UnitAt(tokens, start + 2, out u))
                { value += u; return 3; }
        }
        // ["dix","sept"] gives 17. ["ten","two"] returns 10 and uses 1 token, which leaves "two"
        // to be read on its own.
        if (value == 10 && UnitAt(tokens, start + 1, out int unit) && unit >= 7) { value += unit; return 2; }
        return 1;
    }

    private static bool UnitAt(IReadOnlyList<string> tokens, int i, out int unit)
    {
        unit = 0;
        // The unit must be between 1 and 9. "zero" or "ten" after a tens word is never added to
        // it.
        return i < tokens.Count && Words.TryGetValue(Fold(tokens[i]), out unit) && unit is >= 1 and <= 9;
    }

    /// <summary>Lower-cases the word, spells ß as ss and strips accents.</summary>
    public static string Fold(string word)
    {
        // The text is lower-cased before ß is replaced. FormD then splits each accented letter
        // into its base letter and a combining mark, and the marks are dropped, so "fünf" becomes
        // "funf".
        var repl = word.ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(repl.Length);
        foreach (var c in repl)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static Dictionary<string, int> BuildWords()
    {
        var d = new Dictionary<string, int>();
        // TryAdd keeps the first value stored for a word. A repeat such as Italian "zero" or
        // "second" from the later ordinal list is ignored.
        void add(int v, params string?[] words) { foreach (var w in words) d.TryAdd(Fold(w!), v); }

        for (int i = 0; i < Units.Length; i++) add(i, Units[i]);
        for (int i = 2; i < Tens.Length; i++) add(i * 10, Tens[i]);
        for (int i = 1; i < Ordinals.Length; i++) add(i, Ordinals[i]);

        // Each row is indexed by value, 0 to 20. A pipe separates other forms of the same value.
        // Null marks a value that has no single word, such as French 17 to 19, and those entries
        // are skipped.
        string?[][] european = [
            new[] { "cero", "uno|una|un", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve",
                    "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho",
                    "diecinueve", "veinte" },
            new[] { "zéro", "un|une", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
                    "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", null, null, null, "vingt" },
            new[] { "zero", "uno|una", "due", "tre", "quattro", "cinque", "sei", "sette", "otto", "nove",
                    "dieci", "undici", "dodici", "tredici", "quattordici", "quindici", "sedici", "diciassette",
                    "diciotto", "diciannove", "venti" },
            new[] { "zero", "um|uma", "dois|duas", "três", "quatro", "cinco", "seis", "sete", "oito", "nove",
                    "dez", "onze", "doze", "treze", "catorze|quatorze", "quinze", "dezesseis|dezasseis", "dezessete|dezassete",
                    "dezoito", "dezenove|dezanove", "vinte" },
            new[] { "null", "eins|ein|eine", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun",
                    "zehn", "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn", "zwanzig" },
        ];
        for (int l = 0; l < european.Length; l++)
        {
            var lang = european[l];
            for (int u = 0; u < lang.Length; u++)
                if (lang[u] is not null) add(u, lang[u]!.Split('|'));
        }

        add(30, "treinta", "trente", "trenta", "trinta", "dreißig");
        add(40, "cuarenta", "quarante", "quaranta", "quarenta", "vierzig");
        add(50, "cincuenta", "cinquante", "cinquanta", "cinquenta", "fünfzig");
        add(60, "sesenta", "soixante", "sessanta", "sessenta", "sechzig");

        string?[] es = { "", "uno", "dós", "trés", "cuatro", "cinco", "séis", "siete", "ocho", "nueve" };
        // "veinti" + "dós" folds to "veintidos", which is 22. Index 0 is never read.
        for (int u = 1; u <= 9; u++) add(20 + u, "veinti" + es[u]);

        string?[] it = { "", "uno", "due", "tré", "quattro", "cinque", "sei", "sette", "otto", "nove" };
        string?[] itTens = { "", "", "venti", "trenta", "quaranta", "cinquanta", "sessanta" };
        for (int t = 2; t <= 6; t++)
            for (int u = 1; u <= 9; u++)
            {
                var r = itTens[t];
                // Italian drops the last vowel of the tens word before uno and otto. So "venti" +
                // "uno" gives "ventuno", and "trenta" + "otto" gives "trentotto".
                add(t * 10 + u, (u == 1 || u == 8 ? r![..^1] : r) + it[u]);
            }

        string?[] de = { "", "ein", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun" };
        string?[] deTens = { "", "", "zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig" };
        for (int t = 2; t <= 6; t++)
            for (int u = 1; u <= 9; u++)
                add(t * 10 + u, de[u] + "und" + deTens[t]);

        // Ordinals in the other languages map to their cardinal values from 1 to 10.
        add(1, "primero", "primera", "primer", "premier", "première", "primo", "prima", "primeiro", "primeira", "erste", "ersten", "erster");
        add(2, "segundo", "segunda", "deuxième", "second", "seconde", "secondo", "zweite", "zweiten");
        add(3, "tercero", "tercera", "tercer", "troisième", "terzo", "terza", "terceiro", "terceira", "dritte", "dritten");
        add(4, "cuarto", "cuarta", "quatrième", "quarto", "quarta", "vierte", "vierten");
        add(5, "quinto", "quinta", "cinquième", "fünfte", "fünften");
        add(6, "sexto", "sexta", "sixième", "sesto", "sesta", "sechste", "sechsten");
        add(7, "séptimo", "séptima", "septième", "settimo", "sétimo", "siebte", "siebten");
        add(8, "octavo", "octava", "huitième", "ottavo", "oitavo", "achte", "achten");
        add(9, "noveno", "novena", "neuvième", "nono", "nona", "neunte", "neunten");
        add(10, "décimo", "décima", "dixième", "decimo", "zehnte", "zehnten");
        return d;
    }
}
