using System.Globalization;
using System.Reflection;
using Zalvoza.Core.Resources;

namespace Zalvoza.Tests;

public class PhraseTests
{
    public static TheoryData<string> Languages => new(Localization.AllLanguages);

    /// <summary>
    /// Every phrase member of Strings, in each language the menu offers: none may fall back to
    /// "[Key]", and no Format phrase may use a slot its accessor does not fill. Each member runs
    /// with ints 1..QuipCount so Quip covers every pin and int-chosen keys (DataDiskAiling) both
    /// forms; enums cycle through their values.
    /// </summary>
    [Theory]
    [MemberData(nameof(Languages))]
    public void EveryPhraseExistsAndFillsOnlyItsSlots(string language)
    {
        string[] skip = ["Get", "Format", "GetOrNull", "KeysFor", "RuleName", "RuleWhySafe", "DiskMapNote"];
        var old = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = language == "en" ? CultureInfo.InvariantCulture : new CultureInfo(language);
        try
        {
            var members = typeof(Strings).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.ReturnType == typeof(string) && !skip.Contains(m.Name)).ToList();
            Assert.True(members.Count > 500);
            foreach (var m in members)
                for (int n = 1; n <= Strings.QuipCount; n++)
                {
                    var args = m.GetParameters().Select(p => Arg(p.ParameterType, n)).ToArray();
                    string text;
                    try { text = (string)m.Invoke(null, args)!; }
                    catch (TargetInvocationException e) { throw new Xunit.Sdk.XunitException($"{m.Name}: {e.InnerException!.Message}"); }
                    Assert.False(string.IsNullOrWhiteSpace(text), m.Name);
                    Assert.DoesNotMatch(@"^\[\w+\]$", text);
                }
        }
        finally { CultureInfo.CurrentUICulture = old; }
    }

    /// <summary>
    /// Each translation holds every neutral key, with the same {n} slots as the English phrase.
    /// </summary>
    [Theory]
    [MemberData(nameof(Languages))]
    public void TranslationsHoldEveryKeyWithItsSlots(string language)
    {
        if (language == "en") return;
        var rm = new System.Resources.ResourceManager("Zalvoza.Core.Resources.Strings", typeof(Strings).Assembly);
        var neutral = rm.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var own = Strings.KeysFor(new CultureInfo(language))!;
        static string Slots(string? s) => string.Join(",", System.Text.RegularExpressions.Regex
            .Matches(s ?? "", @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());
        foreach (System.Collections.DictionaryEntry e in neutral)
        {
            var key = (string)e.Key;
            Assert.Contains(key, own);
            Assert.True(Slots((string?)e.Value) == Slots(rm.GetString(key, new CultureInfo(language))), $"{language}: {key}");
        }
    }

    private static object Arg(Type t, int n) =>
        t == typeof(int) ? n
        : t == typeof(uint) ? (uint)n
        : t == typeof(DateTime) ? DateTime.Now
        : t.IsEnum ? Enum.GetValues(t).GetValue(n % Enum.GetValues(t).Length)!
        : t == typeof(string) ? "x"
        : throw new NotSupportedException(t.Name);
}
