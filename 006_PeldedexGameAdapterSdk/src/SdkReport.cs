/*
 * Immutable records that carry a report's result: identifying strings, one flag per check,
 * capability and ledger rows, and a status, scope and reason for one declaration policy.
 */
namespace Peldedex.GameAdapterSdk;

internal sealed record DeclarationPolicyCheck(
    string Status,
    string Scope,
    string Reason);

internal sealed record SdkReport(
    string State,
    string Mode,
    string InputSha256,
    string PackageId,
    string PackageVersion,
    string HostVersion,
    bool SchemaChecked,
    bool SignatureVerified,
    bool CompilerChecked,
    bool HostCompatible,
    bool InstalledIdentityChecked,
    bool AcceptanceVerifiedByTool,
    bool ReleaseCertified,
    string EvidenceAssurance,
    IReadOnlyList<CapabilityCheck> Capabilities,
    IReadOnlyList<LedgerRow> Ledger,
    DeclarationPolicyCheck PasswordDefaultPolicy)
{
    /// <summary>
    /// Not part of the positional constructor, so it stays false unless set in an object
    /// initializer or a with expression.
    /// </summary>
    public bool AuthorContractChecked { get; init; }
}
