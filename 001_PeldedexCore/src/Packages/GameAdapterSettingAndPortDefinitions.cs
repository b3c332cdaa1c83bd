/*
 * Immutable records describe a game adapter's settings and network ports, in a shape
 * System.Text.Json reads and writes. A setting definition holds its value rules, optional choices
 * and a list of constraints, and each constraint names another setting by its Id. A port
 * definition holds a port range, the Ids it must stay apart from, and an optional condition made
 * of a setting Id and a value. Each private copy constructor copies every field by reference, so a
 * `with` copy shares its lists with the original. Each ToString prints the type name, then the
 * members written by PrintMembers, inside braces.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterSettingDefinition
{
    public GameAdapterSettingDefinition()
    {
    }

    /// <summary>
    /// Omitted from JSON while false, so serialized definitions only carry this flag when it is
    /// set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RequiresExplicitAcceptance { get; init; }
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string HelpText { get; init; }
    public GameAdapterSettingKind Kind { get; init; }
    public GameAdapterDefaultValueKind DefaultKind { get; init; }
    /// <summary>
    /// DefaultValue, Minimum and Maximum carry no ignore attribute of their own, so a null among
    /// them is written as JSON null unless the serializer options skip nulls.
    /// </summary>
    public string? DefaultValue { get; init; }
    public int? Minimum { get; init; }
    public int? Maximum { get; init; }
    public int MaximumLength { get; init; }
    public bool Required { get; init; }
    public GameAdapterCharacterPolicy CharacterPolicy { get; init; }
    /// <summary>
    /// Required, so callers must assign a list; an empty list stands for a setting with no
    /// constraints.
    /// </summary>
    public required IReadOnlyList<GameAdapterSettingConstraint> Constraints { get; init; }

    /// <summary>
    /// Null means the setting offers no fixed choices, and the member is then left out of the JSON
    /// entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterSettingChoice>? Choices { get; init; }

    /// <summary>The Steam app whose Workshop maps a map-list setting takes, with the tags its modes carry.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? WorkshopMapsAppId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? WorkshopMapTags { get; init; }

    /// <summary>The labels a Boolean setting shows for its true and false values.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrueLabel { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FalseLabel { get; init; }

    /// <summary>
    /// Record `with` expressions go through this constructor. SetsRequiredMembers lets it skip the
    /// initializer check because it assigns every required member. Constraints, Choices and
    /// WorkshopMapTags are copied as references, so both records see the same list instances.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private GameAdapterSettingDefinition(GameAdapterSettingDefinition original)
    {
        RequiresExplicitAcceptance = original.RequiresExplicitAcceptance;
        Id = original.Id;
        DisplayName = original.DisplayName;
        HelpText = original.HelpText;
        Kind = original.Kind;
        DefaultKind = original.DefaultKind;
        DefaultValue = original.DefaultValue;
        Minimum = original.Minimum;
        Maximum = original.Maximum;
        MaximumLength = original.MaximumLength;
        Required = original.Required;
        CharacterPolicy = original.CharacterPolicy;
        Constraints = original.Constraints;
        Choices = original.Choices;
        WorkshopMapsAppId = original.WorkshopMapsAppId;
        WorkshopMapTags = original.WorkshopMapTags;
        TrueLabel = original.TrueLabel;
        FalseLabel = original.FalseLabel;
    }

    /// <summary>
    /// Example: with Id "mode" and the other members unset, the text starts
    /// "GameAdapterSettingDefinition { RequiresExplicitAcceptance = False, Id = mode, ..." and ends
    /// "Choices =  }". The space before the brace comes from PrintMembers returning true.
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("GameAdapterSettingDefinition");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Null strings and empty nullable ints append nothing, which leaves "Minimum = ," in the text.
    /// Printing stops after Choices, so WorkshopMapsAppId, WorkshopMapTags, TrueLabel and
    /// FalseLabel never appear in ToString.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted. Printing
        // a member can print nested records, so the call stops runaway recursion with an exception
        // instead of a crash.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("RequiresExplicitAcceptance = ");
        builder.Append(RequiresExplicitAcceptance);
        builder.Append(", Id = ");
        builder.Append(Id);
        builder.Append(", DisplayName = ");
        builder.Append(DisplayName);
        builder.Append(", HelpText = ");
        builder.Append(HelpText);
        builder.Append(", Kind = ");
        builder.Append(Kind);
        builder.Append(", DefaultKind = ");
        builder.Append(DefaultKind);
        builder.Append(", DefaultValue = ");
        builder.Append(DefaultValue);
        builder.Append(", Minimum = ");
        builder.Append(Minimum);
        builder.Append(", Maximum = ");
        builder.Append(Maximum);
        builder.Append(", MaximumLength = ");
        builder.Append(MaximumLength);
        builder.Append(", Required = ");
        builder.Append(Required);
        builder.Append(", CharacterPolicy = ");
        builder.Append(CharacterPolicy);
        builder.Append(", Constraints = ");
        // The list is appended as an object, so the list type's own ToString decides the text, and
        // items are not listed one by one here.
        builder.Append(Constraints);
        builder.Append(", Choices = ");
        builder.Append(Choices);
        return true;
    }
}

public sealed record GameAdapterSettingChoice
{
    /// <summary>
    /// There is no parameterless constructor, so System.Text.Json binds JSON to this one by
    /// matching the parameter names Value and Label to the properties.
    /// </summary>
    public GameAdapterSettingChoice(string Value, string Label)
    {
        this.Value = Value;
        this.Label = Label;
    }

    public string Value { get; init; }
    public string Label { get; init; }

    /// <summary>
    /// Copies both strings for `with` expressions. Both members are plain strings, so nothing
    /// mutable is shared.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private GameAdapterSettingChoice(GameAdapterSettingChoice original)
    {
        Value = original.Value;
        Label = original.Label;
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("GameAdapterSettingChoice");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Value = ");
        builder.Append(Value);
        builder.Append(", Label = ");
        builder.Append(Label);
        return true;
    }

    /// <summary>
    /// Lets callers write `var (value, label) = choice;`, with the parameters in the same order as
    /// the constructor.
    /// </summary>
    public void Deconstruct(out string Value, out string Label)
    {
        Value = this.Value;
        Label = this.Label;
    }
}

public sealed record GameAdapterSettingConstraint
{
    public GameAdapterSettingConstraint()
    {
    }

    public GameAdapterSettingConstraintKind Kind { get; init; }

    /// <summary>
    /// Holds the Id of another GameAdapterSettingDefinition. Nothing in this record checks that
    /// such a setting exists.
    /// </summary>
    public required string OtherSettingId { get; init; }

    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private GameAdapterSettingConstraint(GameAdapterSettingConstraint original)
    {
        Kind = original.Kind;
        OtherSettingId = original.OtherSettingId;
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("GameAdapterSettingConstraint");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Kind = ");
        builder.Append(Kind);
        builder.Append(", OtherSettingId = ");
        builder.Append(OtherSettingId);
        return true;
    }
}

/// <summary>
/// Pairs a setting Id with the value it is compared against. EqualsValue is kept as text whatever
/// the setting's Kind, so a Boolean or numeric setting must be matched in its string form.
/// </summary>
public sealed record GameAdapterCondition
{
    public GameAdapterCondition()
    {
    }

    public required string SettingId { get; init; }
    public required string EqualsValue { get; init; }

    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private GameAdapterCondition(GameAdapterCondition original)
    {
        SettingId = original.SettingId;
        EqualsValue = original.EqualsValue;
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("GameAdapterCondition");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("SettingId = ");
        builder.Append(SettingId);
        builder.Append(", EqualsValue = ");
        builder.Append(EqualsValue);
        return true;
    }
}

public sealed record GameAdapterPortDefinition
{
    public GameAdapterPortDefinition()
    {
    }

    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Plain ints with no range checks in this record, so a default outside MinimumPort to
    /// MaximumPort, or a minimum above the maximum, is accepted as constructed.
    /// </summary>
    public int DefaultPort { get; init; }
    public int MinimumPort { get; init; }
    public int MaximumPort { get; init; }
    public int RequiredSpan { get; init; }
    /// <summary>
    /// Ids of other port definitions. It is required, so a port with no such rule still needs an
    /// empty list.
    /// </summary>
    public required IReadOnlyList<string> DistinctFrom { get; init; }
    /// <summary>
    /// Null means the port has no condition attached. It has no ignore attribute, so it is written
    /// as JSON null.
    /// </summary>
    public GameAdapterCondition? When { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ValueSettingId { get; init; }

    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private GameAdapterPortDefinition(GameAdapterPortDefinition original)
    {
        Id = original.Id;
        DisplayName = original.DisplayName;
        DefaultPort = original.DefaultPort;
        MinimumPort = original.MinimumPort;
        MaximumPort = original.MaximumPort;
        RequiredSpan = original.RequiredSpan;
        // The list reference is shared with the original record, so both copies see the same
        // DistinctFrom instance.
        DistinctFrom = original.DistinctFrom;
        When = original.When;
        ValueSettingId = original.ValueSettingId;
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("GameAdapterPortDefinition");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Id = ");
        builder.Append(Id);
        builder.Append(", DisplayName = ");
        builder.Append(DisplayName);
        builder.Append(", DefaultPort = ");
        builder.Append(DefaultPort);
        builder.Append(", MinimumPort = ");
        builder.Append(MinimumPort);
        builder.Append(", MaximumPort = ");
        builder.Append(MaximumPort);
        builder.Append(", RequiredSpan = ");
        builder.Append(RequiredSpan);
        builder.Append(", DistinctFrom = ");
        builder.Append(DistinctFrom);
        builder.Append(", When = ");
        // A non-null condition prints through its own ToString, nesting braces, for example "When
        // = GameAdapterCondition { SettingId = mode, EqualsValue = on }".
        builder.Append(When);
        builder.Append(", ValueSettingId = ");
        builder.Append(ValueSettingId);
        return true;
    }
}
