namespace Peldedex.Desktop;

/// <summary>Ввод одного места для копий: переключатель, поля и наличие сохранённых ключей.</summary>
internal sealed record OffsiteLocationInputs(
    bool On, string Name, string Endpoint, string Region, string Retention,
    string KeyId, string Secret, bool HasSavedKeys);
