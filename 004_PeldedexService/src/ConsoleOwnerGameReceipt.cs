/*
 * Holds the persisted state of one console-owner game run, serialized with System.Text.Json.
 * ConsoleOwnerGameContract validates it and moves it between phases.
 */
using System;
using System.Text.Json.Serialization;

namespace Peldedex.Service
{
    /// <summary>
    /// When Stop, ControlPeer or Resources is null, its key is left out of the written JSON.
    /// </summary>
    internal sealed record ConsoleOwnerGameReceipt(int SchemaVersion, long Revision, ConsoleOwnerBinding Binding, ConsoleOwnerProcessIdentity Owner, Guid RunId, Guid PlanId, ConsoleOwnerGamePhase Phase, ConsoleOwnerGameChild? Child, ConsoleOwnerGameHold Hold, string ProtectedLaunchPlan, string ProtectedSessionKey, string Mac, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] ConsoleOwnerGameStop? Stop=null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] ConsoleOwnerProcessIdentity? ControlPeer=null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] ConsoleOwnerGameResourceRetirement? Resources=null);
}
