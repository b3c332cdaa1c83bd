/*
 * Immutable record describing one game adapter prerequisite: an id, display name, kind, a path or
 * file name, an optional Authenticode publisher and a failure message. Each property reads and
 * writes its own readonly field through an init accessor, so values can only be set in an object
 * initializer or a with-expression.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterPrerequisiteDefinition
{
    private readonly string id;
    private readonly string displayName;
    private readonly GameAdapterPrerequisiteKind kind;
    private readonly string pathOrFileName;
    private readonly string requiredAuthenticodePublisher;
    private readonly string failureMessage;

    public required string Id
    {
        get
        {
            return id;
        }
        init
        {
            id = value;
        }
    }
    public required string DisplayName
    {
        get
        {
            return displayName;
        }
        init
        {
            displayName = value;
        }
    }
    /// <summary>
    /// Not required, so an initializer that omits it leaves default(GameAdapterPrerequisiteKind),
    /// the value 0.
    /// </summary>
    public GameAdapterPrerequisiteKind Kind
    {
        get
        {
            return kind;
        }
        init
        {
            kind = value;
        }
    }
    public required string PathOrFileName
    {
        get
        {
            return pathOrFileName;
        }
        init
        {
            pathOrFileName = value;
        }
    }
    /// <summary>
    /// The only string property not marked required, so it stays null when an initializer leaves it
    /// out.
    /// </summary>
    public string RequiredAuthenticodePublisher
    {
        get
        {
            return requiredAuthenticodePublisher;
        }
        init
        {
            requiredAuthenticodePublisher = value;
        }
    }
    public required string FailureMessage
    {
        get
        {
            return failureMessage;
        }
        init
        {
            failureMessage = value;
        }
    }
}
