using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>A bounded router table and its declared row rollbacks.</summary>
public sealed record RouterPackageTable
{
  /// <summary>Read the current whole value.</summary>
  public required RouterPackageRequest Read { get; init; }

  /// <summary>Current entry format.</summary>
  public required RouterPackageTableFormat Format { get; init; }

  /// <summary>Keep this unique value when a JSON array is written back.</summary>
  public string? ValuePath { get; init; }

  /// <summary>Entry separator.</summary>
  public string RecordSeparator { get; init; } = "<";

  /// <summary>Value separator.</summary>
  public string FieldSeparator { get; init; } = ">";

  /// <summary>Whether the Web UI encodes entry separators.</summary>
  public bool HtmlEncoded { get; init; }

  /// <summary>This router exposes NVRAM rows as JSON objects.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public bool NvramObject { get; init; }

  /// <summary>Read entries end with a separator and an empty element.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public bool RecordsEndWithSeparator { get; init; }

  /// <summary>Only the main value matching this is the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? ValuePattern { get; init; }

  /// <summary>Send these exact values without field separators.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public IReadOnlyList<string>? SendWithoutSeparators { get; init; }

  /// <summary>Declared entry fields, in order.</summary>
  public IReadOnlyList<string> Fields { get; init; } = [];

  /// <summary>Nested rows under the router data.</summary>
  public string? DocumentPath { get; init; }

  /// <summary>Rows within a nested router document.</summary>
  public string? ArrayPath { get; init; }

  /// <summary>Router data values for a new row.</summary>
  public IReadOnlyDictionary<string, string> Defaults { get; init; } =
    new Dictionary<string, string>();

  /// <summary>Largest unambiguous working-set; zero leaves read-only.</summary>
  public required int MaximumRows { get; init; }

  /// <summary>One body write.</summary>
  public RouterPackageRequest? Write { get; init; }

  /// <summary>Insert at a one-based zero-padded requested key.</summary>
  public RouterPackageRequest? RowInsert { get; init; }

  /// <summary>Remove a uniquely matching entry.</summary>
  public RouterPackageRequest? RowRemove { get; init; }

  /// <summary>Unique router key to reuse when changed.</summary>
  public string? KeyField { get; init; }

  /// <summary>Whether new numeric fields use router strings.</summary>
  public bool StringValues { get; init; }

  /// <summary>Current count.</summary>
  public RouterPackageRequest? CountRead { get; init; }

  /// <summary>Count in a read document.</summary>
  public string? CountPath { get; init; }

  /// <summary>Fields forming the old-row lock.</summary>
  public IReadOnlyList<string> KeyFields { get; init; } = [];

  /// <summary>Fields omitted from create and remove writes.</summary>
  public IReadOnlyList<string> DocumentOmit { get; init; } = [];

  /// <summary>Fields omitted when the draft value is blank.</summary>
  public IReadOnlyList<string> DocumentOmitWhenUnset { get; init; } = [];

  /// <summary>Delete the old key before recreating.</summary>
  public IReadOnlyList<string> DropOnReinsert { get; init; } = [];

  /// <summary>Router array of web pages.</summary>
  public string? PageArray { get; init; }

  /// <summary>Fields mirrored on the page.</summary>
  public string? KeptNameField { get; init; }

  /// <summary>Body starts at this literal.</summary>
  public string? TableStart { get; init; }

  /// <summary>Work from the last occurrence before this literal.</summary>
  public string? TableEnd { get; init; }

  /// <summary>Every row begins at this literal.</summary>
  public string? RowStart { get; init; }

  /// <summary>One extraction pattern for each field.</summary>
  public IReadOnlyDictionary<string, string> FieldPatterns { get; init; } =
    new Dictionary<string, string>();

  /// <summary>One extraction pattern for each page.</summary>
  public IReadOnlyDictionary<string, string> PagePatterns { get; init; } =
    new Dictionary<string, string>();

  /// <summary>Source value to target form value, by form field.</summary>
  public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> SendValues
  {
    // The outer key is the form field and the inner map takes a source value to the value sent for
    // it. For example, {"proto": {"tcp": "6"}} sends "6" in form field proto wherever the source
    // value is "tcp". Lookups match keys exactly, as the Dictionary default comparer does, so
    // "TCP" would not hit the "tcp" entry.
    get;
    // This is init-only, so it can be set only in an object initializer, a with-expression or JSON
    // deserialization. A with-expression copies the reference, so both records share the same
    // outer and inner dictionaries. Each new instance gets its own empty dictionary from the
    // initializer, and JSON without this property keeps that empty map. Unlike the members marked
    // with JsonIgnore, this property has no attribute of its own, so an empty map is still written
    // out as {}.
    init;
  } = new Dictionary<string, IReadOnlyDictionary<string, string>>();

  /// <summary>Optional commit over the whole row set.</summary>
  public RouterPackageRequest? AfterChange { get; init; }

  /// <summary>First accepted numeric key.</summary>
  public int NewKeyStart { get; init; }

  /// <summary>Last accepted numeric key.</summary>
  public int NewKeyEnd { get; init; }

  /// <summary>Router page field to exact candidate values.</summary>
  public IReadOnlyDictionary<string, IReadOnlyList<string>> OnlyRows { get; init; } =
    new Dictionary<string, IReadOnlyList<string>>();

  /// <summary>Fixed fields for a dynamic create.</summary>
  public IReadOnlyList<string> InsertFields { get; init; } = [];

  /// <summary>Router field to record path.</summary>
  public IReadOnlyDictionary<string, string> FieldPaths { get; init; } =
    new Dictionary<string, string>();

  /// <summary>Related tables which must match before writing this one.</summary>
  public IReadOnlyDictionary<string, RouterPackageLink> Links { get; init; } =
    new Dictionary<string, RouterPackageLink>();

  /// <summary>Prefix before the generated decimal suffix.</summary>
  public string? NewKeyPrefix { get; init; }

  /// <summary>Document field holding an address to anchor.</summary>
  public string? DocumentAddressField { get; init; }

  /// <summary>Anchor a form-supplied prefix length here.</summary>
  public string? DocumentNetmaskField { get; init; }

  /// <summary>Router row copied and customised for create.</summary>
  public string? RowTemplate { get; init; }

  /// <summary>Types copied as Off tokens.</summary>
  public IReadOnlyList<string> CheckboxFields { get; init; } = [];

  /// <summary>Drafted field to blanking fields.</summary>
  public IReadOnlyDictionary<string, IReadOnlyList<string>> BlankWhen { get; init; } =
    new Dictionary<string, IReadOnlyList<string>>();

  /// <summary>Value written by each blanking source.</summary>
  public IReadOnlyDictionary<string, string> BlankValues { get; init; } =
    new Dictionary<string, string>();

  /// <summary>Router entries which must exist before copying.</summary>
  public IReadOnlyList<string> RequiredFields { get; init; } = [];

  /// <summary>Router entries shared by that group.</summary>
  public IReadOnlyList<string> CopyFields { get; init; } = [];

  /// <summary>Recreate every row for review with another value box.</summary>
  public RouterPackageRequest? RowGrow { get; init; }

  /// <summary>Put a review marker at this request's field row and count.</summary>
  public RouterPackageRequest? SlotRemove { get; init; }

  /// <summary>Leading word in the review marker.</summary>
  public string? SlotRemoveMarker { get; init; }

  /// <summary>Undo a last-slot marker on the next ordinary write.</summary>
  public RouterPackageRequest? SlotRemoveLast { get; init; }

  /// <summary>Leading word in its last-slot marker.</summary>
  public string? SlotRemoveLastMarker { get; init; }
}
