using Zalvoza.Core.Health.Checks;

namespace Zalvoza.Cli;

/// <summary>
/// Every command prints through these: plain lines, the red accent, dim notes, green success and
/// yellow warnings, on the terminal's own background.
/// </summary>
internal static class Ui
{
    public static void Line(string text = "") => Console.WriteLine(text);

    public static void Accent(string text) => Colored(ConsoleColor.Red, text);

    public static void Dim(string text) => Colored(ConsoleColor.DarkGray, text);

    public static void Good(string text) => Colored(ConsoleColor.Green, text);

    public static void Warn(string text) => Colored(ConsoleColor.Yellow, text);

    /// <summary>
    /// Exactly <paramref name="width"/> characters: padded on the right, or cut with "…" at the
    /// end, so columns and box borders line up.
    /// </summary>
    public static string Fit(string text, int width) =>
        text.Length <= width ? text.PadRight(width) : text[..(width - 1)] + "…";

    public static string Human(long bytes) => DiskUnits.Human(bytes);

    private static void Colored(ConsoleColor color, string text)
    {
        Console.ForegroundColor = color;
        Console.WriteLine(text);
        Console.ResetColor();
    }
}
