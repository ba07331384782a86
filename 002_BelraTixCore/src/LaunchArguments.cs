namespace BelraTix.Core;

// How the app was launched (ides.md: send). A second instance can't exist, so delivery is by
// argument: BelraTix [--send] <files and folders>, or BelraTix --link <invite link> — a switch
// before every value so nothing needs sniffing (a path or a credential may contain anything). A
// belratix:// URL OS-passed at launch arrives the same way, whole and unswitched.
public sealed class LaunchArguments
{
    public const string LinkSwitch = "--link";
    public const string Scheme = "belratix://";
    public const string SchemePrefix = "belratix:";

    private readonly HashSet<string> _switches;

    private LaunchArguments(string? link, bool isLinkLaunch, IReadOnlyList<string> send,
        HashSet<string> switches)
    {
        Link = link;
        IsLinkLaunch = isLinkLaunch;
        Send = send;
        _switches = switches;
    }

    // The invite link this launch carries, if it is a link launch.
    public string? Link { get; }

    /// <summary>
    /// True even when Link is null, as with a --link lacking a usable URL.
    /// </summary>
    public bool IsLinkLaunch { get; }

    // The six-digit code this launch carries, if that's what the one token is (the misc.md
    // short invite) — null for anything else, including a full link.
    public ShortInvite? ShortInvite => BelraTix.Core.ShortInvite.TryParse(Link);

    // The paths to send, in the order given (empty when none were given).
    public IReadOnlyList<string> Send { get; }

    public bool Has(string option) => _switches.Contains(option);

    private static bool IsLink(string argument) =>
        argument.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    private static bool IsSchemeArgument(string argument) =>
        argument.StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase);

    public static LaunchArguments Parse(IReadOnlyList<string> args)
    {
        var linkAt = -1;
        for (var i = 0; i < args.Count; i++)
            if (args[i] == LinkSwitch)
            {
                linkAt = i;
                break;
            }

        // A link launch: --link <url>, or the bare URL the OS passes when it has been handed the
        // scheme still registered (no --link, since the scheme said it).
        if (linkAt >= 0 || args.Any(IsSchemeArgument))
            return new LaunchArguments(
                linkAt >= 0 ? linkAt + 1 < args.Count && IsLink(args[linkAt + 1]) ? args[linkAt + 1] : null
                : args.FirstOrDefault(IsLink), true, [], []);

        // With --send, only what follows the first one is sent; otherwise every argument is.
        // Anything starting "--" is a switch, not a path.
        var send = (args.Contains("--send") ? args.SkipWhile(a => a != "--send").Skip(1) : args)
            .Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
        // Switches come from all arguments, on either side of --send, and are matched
        // case-sensitively; "--send" itself is one.
        var switches = args.Where(a => a.StartsWith("--", StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
        return new LaunchArguments(null, false, send, switches);
    }
}
