namespace Peldedex.Waker;

/// <summary>
/// Every word the tray says, and the wording beside each note the app raises
/// for itself rather than one handed in.
/// </summary>
public static class WakerText
{
    /// <summary>The name on the tray and in every window's title.</summary>
    public const string AppName = "Peldedex Waker";

    /// <summary>The tray's first line, before anything is paired.</summary>
    public const string StatusNotPaired = "Not paired";

    /// <summary>The tray's first line before the Portal has answered.</summary>
    public const string StatusStarting = "Starting…";

    /// <summary>The tray's first line when the Portal is answering.</summary>
    public const string StatusWatching = "Watching for wake requests for {0}";

    /// <summary>The tray's first line when no answer got back at all.</summary>
    public const string StatusPortalNotAnswering = "The Portal is not answering";

    /// <summary>The tray's first line when the Portal refuses this key.</summary>
    public const string StatusUnknownPairing =
        "The Portal does not know this pairing";

    /// <summary>The tray's line after a wake this PC sent — {0} is when.</summary>
    public const string LastWakeSent = "Sent the wake signal at {0}";

    /// <summary>The tray's line after a wake this PC worked out but did not send.</summary>
    public const string LastWakeFailed = "A wake at {0} failed: {1}";

    /// <summary>The tray menu's pairing entry.</summary>
    public const string MenuPair = "Pair…";

    /// <summary>The tray menu's unpairing entry.</summary>
    public const string MenuRemovePairing = "Remove pairing";

    /// <summary>The tray menu's autostart entry.</summary>
    public const string MenuStartAtSignIn = "Start when I sign in";

    /// <summary>The tray menu's last entry.</summary>
    public const string MenuExit = "Exit";

    /// <summary>The pairing window's box.</summary>
    public const string PairLabel = "Pairing string from Peldedex:";

    /// <summary>The pairing window's button.</summary>
    public const string PairButton = "Pair";

    /// <summary>The pairing window's other button.</summary>
    public const string CloseButton = "Close";

    /// <remarks>{0} is the house's name as the Portal told it.</remarks>
    public const string Paired = "Paired with {0}.";

    /// <summary>What pairing says when the string named no house.</summary>
    public const string PairedNoName = "Paired.";

    /// <summary>The refusal when the string was sound but this PC would not store it.</summary>
    public const string NotSaved =
        "The pairing could not be saved on this PC.";

    /// <summary>The refusal shown beside <see cref="PairingProblem.NotAPairingString"/>.</summary>
    public const string ProblemNotAPairingString =
        "That is not a Peldedex wake pairing string.";

    /// <summary>The refusal shown beside <see cref="PairingProblem.Damaged"/>.</summary>
    public const string ProblemDamaged =
        "The pairing string is damaged.";

    /// <summary>The refusal shown beside <see cref="PairingProblem.NoPortalAddress"/>.</summary>
    public const string ProblemNoPortalAddress =
        "The pairing string has no usable Portal address.";

    /// <summary>The refusal shown beside <see cref="PairingProblem.NoKey"/>.</summary>
    public const string ProblemNoKey = "The pairing string has no key.";

    /// <summary>The refusal shown beside <see cref="PairingProblem.NoHardwareAddress"/>.</summary>
    public const string ProblemNoHardwareAddress =
        "The pairing string has no network address for the PC.";

    /// <summary>The question before waking is stopped here.</summary>
    public const string ConfirmRemove =
        "Stop waking {0} from this PC?";

    /// <summary>The name used when a pairing never learned one.</summary>
    public const string UnnamedPc = "the Peldedex PC";

    /// <summary>The Portal's refusal when a wake came too soon after the last.</summary>
    public const string ErrorSentTooRecently =
        "a wake signal was already sent less than 30 seconds ago";

    /// <summary>The fault when this PC's network would not send the signal.</summary>
    public const string ErrorNetworkWouldNotSend =
        "this PC's network would not send it";

    /// <remarks>{0} is the house's name.</remarks>
    public const string DiscordSent =
        "Wake signal sent to {0}. Its servers start again when it is up, usually within a few minutes.";

    /// <remarks>{0} is the house's name; {1} is why the signal was not sent.</remarks>
    public const string DiscordNotSent =
        "Could not send the wake signal to {0}: {1}";

    /// <summary>The wording for one reason the string would not pair.</summary>
    public static string For(PairingProblem problem) => problem switch
    {
        PairingProblem.NotAPairingString => ProblemNotAPairingString,
        PairingProblem.NoPortalAddress => ProblemNoPortalAddress,
        PairingProblem.NoKey => ProblemNoKey,
        PairingProblem.NoHardwareAddress => ProblemNoHardwareAddress,
        _ => ProblemDamaged,
    };
}
