using System.IO;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;
using BelraTix.Core;

namespace BelraTix.Windows;

/// Language. English is the language the program is written in, and what
/// shows for any language that has no table.
/// Translations are added here rather than translated in the files, so that a
/// check that some files agree with each other does not have to mind what
/// language a sentence is in.
internal static partial class L
{
    // A table can't hold two keys that differ only in case, so those share one entry.
    private static readonly ResourceManager Strings = new("BelraTix.Windows.Strings", typeof(L).Assembly) { IgnoreCase = true };

    private static string ChoicePath => Path.Combine(Installer.DataDirectory, "language.txt");

    /// Remembered the moment it is picked, rather than when the window opens,
    /// so that quitting on the first screen still starts in that language.
    public static void Choose(string code)
    {
        try
        {
            Directory.CreateDirectory(Installer.DataDirectory);
            File.WriteAllText(ChoicePath, code);
        }
        catch
        {
            // Without it, the window opens in the same language and asks again.
        }
    }

    /// A test can name any language and its call waits for this before anything
    /// else has read a label.
    public static void UseLanguage()
    {
        var tag = Environment.GetEnvironmentVariable("BELRATIX_LANG");
        if (string.IsNullOrWhiteSpace(tag))
            try
            {
                tag = File.Exists(ChoicePath) ? File.ReadAllText(ChoicePath).Trim() : null;
            }
            catch
            {
                tag = null;
            }
        if (string.IsNullOrWhiteSpace(tag))
            tag = CultureInfo.CurrentUICulture.Name;
        try
        {
            var culture = CultureInfo.GetCultureInfo(tag);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            // An unknown language is simply left out.
        }
    }

    public static string People(WorkspaceInfo info) =>
        info.People.Count == 1 ? T("Just you") : F("{0} people", info.People.Count);

    public static bool Spanish => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";

    public static string T(string english) => Template(english);

    public static string F(string english, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, T(english), values);

    /// Messages built at runtime keep their numbers and file names, which name
    /// the user's data rather than read as prose.
    /// Messages are phrased so that their shape is the same in every language.
    /// Only these three reach this code without being written out at the call.
    public static string Message(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var direct = Strings.GetString(text, CultureInfo.CurrentUICulture);
        if (direct is not null) return direct;

        if (text.StartsWith("You're no longer in ", StringComparison.Ordinal) && text.EndsWith('.'))
            return F("You're no longer in {0}.",
                text[20..^1]);

        if (text.StartsWith("You're now in ", StringComparison.Ordinal)
            && text.EndsWith(" on this PC too.", StringComparison.Ordinal))
            return F("You're now in {0} on this PC too.",
                text[14..^16]);

        // Status lines carry a number inside a sentence, so their wording is
        // not in the table as it stands. Translating it as a whole is better
        // than on the same line in two languages.
        var number = StatusNumber().Match(text);
        if (number.Success
            && Strings.GetString(text.Replace(number.Value, "({0})"), CultureInfo.CurrentUICulture) is {} numbered)
            return string.Format(CultureInfo.CurrentCulture, numbered, number.Groups[1].Value);

        return text;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\((\d+)\)")]
    private static partial System.Text.RegularExpressions.Regex StatusNumber();

    private static string Template(string english) =>
        Strings.GetString(english, CultureInfo.CurrentUICulture) ?? english;

    public static string When(DateTimeOffset date) =>
        Spanish ? date.ToLocalTime().ToString("d 'de' MMMM, H:mm", CultureInfo.CurrentUICulture)
            : PhotoTitle(date);

    /// The name from Core, named here so it can be used below with the same
    /// wording the windows use.
    private static string PhotoTitle(DateTimeOffset date) => PhotoName.Title(date);
}

/// A label defined once instead of written as {Binding Path=[Name], Source={x:Static …}}
/// on every element; a key missing from a language falls back to the key.
[MarkupExtensionReturnType(typeof(string))]
public sealed class Loc(string text) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(text);
}
