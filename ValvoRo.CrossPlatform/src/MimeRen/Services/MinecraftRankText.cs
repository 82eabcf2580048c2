/*
 * Renders a string that holds section-sign or ampersand formatting codes, hex colours and short
 * angle-bracket tags as coloured, optionally bold runs in an Avalonia TextBlock. Apply first
 * clears the block. It then scans the codes in order and emits the text between them using the
 * colour and weight set so far, which start as white and normal.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using System.Text.RegularExpressions;

namespace MimeRen.Services;

public static class MinecraftRankText
{
    static readonly string[] Colors = ["#000000", "#0000AA", "#00AA00", "#00AAAA", "#AA0000", "#AA00AA", "#FFAA00", "#AAAAAA", "#555555", "#5555FF", "#55FF55", "#55FFFF", "#FF5555", "#FF55FF", "#FFFF55", "#FFFFFF"];
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "#000000", ["dark_blue"] = "#0000AA", ["dark_green"] = "#00AA00", ["dark_aqua"] = "#00AAAA",
        ["dark_red"] = "#AA0000", ["dark_purple"] = "#AA00AA", ["gold"] = "#FFAA00", ["gray"] = "#AAAAAA",
        ["dark_gray"] = "#555555", ["blue"] = "#5555FF", ["green"] = "#55FF55", ["aqua"] = "#55FFFF",
        ["red"] = "#FF5555", ["light_purple"] = "#FF55FF", ["yellow"] = "#FFFF55", ["white"] = "#FFFFFF"
    };
    public static void Apply(TextBlock block, string value)
    {
        block.Text = "";
        block.Inlines ??= new InlineCollection();
        block.Inlines.Clear();
        string color = "#FFFFFF";
        bool bold = false;
        // Folds the §x form into a single code, so §x§f§f§a§a§0§0 becomes &#ffaa00 and the scan
        // below reads it as one hex colour.
        value = Regex.Replace(value, "(?i)§x((?:§[0-9a-f]){6})", m => "&#" + m.Groups[1].Value.Replace("§", ""));
        // Reads color and bold at call time, so each run takes the state set by earlier codes, and
        // empty segments add no run.
        void Text(string text)
        {
            if (text.Length > 0)
                block.Inlines.Add(new Run(text) { Foreground = new SolidColorBrush(Color.Parse(color)),
                    FontWeight = bold ? FontWeight.Bold : FontWeight.Normal });
        }
        int last = 0;
        foreach (Match match in Regex.Matches(value,
            "(?i)(?:[&§]#[0-9a-f]{6}|[&§][0-9a-fk-or]|<[^>]{1,64}>)"))
        {
            Text(value[last..match.Index]);
            string code = match.Value;
            last = match.Index + match.Length;
            if (code[0] == '<')
            {
                code = code[1..^1];
                // A closing tag such as </b> resets both colour and bold, and a tag that is not
                // recognised is dropped without changing anything.
                if (code.StartsWith('#') && Regex.IsMatch(code, "^#[0-9a-fA-F]{6}$")) color = code;
                else if (Names.TryGetValue(code, out string? hex)) color = hex;
                else if (code == "bold" || code == "b") bold = true;
                else if (code.StartsWith('/') || code == "reset") { color = "#FFFFFF"; bold = false; }
            }
            else if (code[1] == '#') color = code[1..];
            else
            {
                // A colour code also clears bold, so "&lX&6Y" shows Y as gold (#FFAA00) and not
                // bold. The k, m, n and o codes are removed and have no effect.
                char c = char.ToLowerInvariant(code[1]);
                int index = "0123456789abcdef".IndexOf(c);
                if (index >= 0) { color = Colors[index]; bold = false; }
                else if (c == 'l') bold = true;
                else if (c == 'r') { color = "#FFFFFF"; bold = false; }
            }
        }
        // Emits the text after the last code.
        Text(value[last..]);
    }
}
