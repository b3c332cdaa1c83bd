namespace Peldedex.Service.ConsoleOwner;

/// <summary>Marks a record whose canonical JSON form is part of the console-owner contract.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class SerializationContractAttribute : Attribute;
