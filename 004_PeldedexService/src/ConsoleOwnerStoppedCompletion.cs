/*
 * Declares the data shapes of a stopped console-owner seal: a body that combines the binding,
 * profile digest, preparation history and a terminal run and receipt record, and a protected form
 * that keeps revision, seal id and binding beside a single body string.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Service;

internal sealed record ConsoleOwnerStoppedSealBody(
    int Revision,
    Guid SealId,
    ConsoleOwnerBinding Binding,
    string ProfileSha256,
    ConsoleOwnerPreparationHistory History,
    ConsoleOwnerStoppedSealTerminal Terminal
);

internal sealed record ConsoleOwnerStoppedSealTerminal(
    Guid RunId,
    Guid PlanId,
    long ReceiptRevision,
    Guid StopRequestId,
    string OwnerEpoch,
    Guid ResourceTicketId,
    string ReceiptSha256,
    ConsoleOwnerStoppedSealSaveState SaveState
);

internal sealed record ConsoleOwnerStoppedSealProtected(
    int Revision,
    Guid SealId,
    ConsoleOwnerBinding Binding,
    string ProtectedBody
);
