using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Desktop;

/// <summary>Правила автосейва мест для копий вне компьютера — без окна и файлов.</summary>
/// <remarks>
/// Переключатель и поля места сохраняют настройку сами. Этот класс держит чистую часть —
/// проверку вводимого и сборку настроек для движка, — чтобы её тестировать без окна.
/// </remarks>
internal static class OffsiteAutosaveRules
{
    /// <summary>
    /// Inclusive bounds for copies to keep. The error text in Check quotes them, so changing them
    /// also changes the message.
    /// </summary>
    private const int MinRetained = 1;
    private const int MaxRetained = 1000;

    /// <summary>Подпись места.</summary>
    internal static string Name(OffsiteTargetKind kind) => kind switch
    {
        OffsiteTargetKind.BackblazeB2 => "Backblaze B2",
        OffsiteTargetKind.S3 => "S3 storage",
        _ => "Backup folder"
    };

    /// <summary>
    /// Проверяет ввод места перед автосейвом; <c>null</c> значит «можно сохранять».
    /// <c>Waiting=true</c> значит, что ввод ещё не закончен (например, введена только половина
    /// пары ключей), а не ошибку.
    /// </summary>
    internal static Problem? Check(OffsiteTargetKind kind, OffsiteLocationInputs inputs)
    {
        // This runs first for every kind and is a real error (Waiting false), not unfinished
        // input. Blank retention passes and means null.
        if (!TryReadRetention(inputs.Retention, out _))
            return new Problem(
                $"Copies to keep must be a whole number from {MinRetained} to {MaxRetained}.",
                OffsiteField.Retention, false);

        // The half-pair checks come before the On check, so a half-entered pair blocks saving even
        // while the location is off.
        bool haveKeyId = inputs.KeyId.Length > 0, haveSecret = inputs.Secret.Length > 0;
        switch (kind)
        {
            case OffsiteTargetKind.BackblazeB2:
                if (haveKeyId && !haveSecret)
                    return new Problem("Enter the application key too.", OffsiteField.Secret, true);
                if (haveSecret && !haveKeyId)
                    return new Problem("Enter the key ID too.", OffsiteField.KeyId, true);
                // An off location can be saved without a bucket, endpoint, region or keys.
                if (!inputs.On)
                    return null;
                if (string.IsNullOrWhiteSpace(inputs.Name))
                    return new Problem("Enter the bucket name to turn B2 copies on.",
                        OffsiteField.Name, true);
                // Only the key ID is tested because the checks above already rule out a lone half,
                // so both are blank or both are filled here. Saved keys let a blank pair through.
                if (!inputs.HasSavedKeys && !haveKeyId)
                    return new Problem(
                        "Enter the key ID and application key to turn B2 copies on.",
                        OffsiteField.KeyId, true);
                return null;

            case OffsiteTargetKind.S3:
            // Any kind other than B2 and BackupFolder is checked by the S3 rules.
            default:
                if (haveKeyId && !haveSecret)
                    return new Problem("Enter the secret access key too.", OffsiteField.Secret, true);
                if (haveSecret && !haveKeyId)
                    return new Problem("Enter the access key ID too.", OffsiteField.KeyId, true);
                if (!inputs.On)
                    return null;
                // The order decides which field is flagged when several are blank: endpoint, then
                // region, then bucket name.
                if (string.IsNullOrWhiteSpace(inputs.Endpoint))
                    return new Problem("Enter the endpoint to turn S3 copies on.",
                        OffsiteField.Endpoint, true);
                if (string.IsNullOrWhiteSpace(inputs.Region))
                    return new Problem("Enter the region to turn S3 copies on.",
                        OffsiteField.Region, true);
                if (string.IsNullOrWhiteSpace(inputs.Name))
                    return new Problem("Enter the bucket name to turn S3 copies on.",
                        OffsiteField.Name, true);
                if (!inputs.HasSavedKeys && !haveKeyId)
                    return new Problem(
                        "Enter the access key ID and secret access key to turn S3 copies on.",
                        OffsiteField.KeyId, true);
                return null;

            case OffsiteTargetKind.LocalDrive:
                // Папка без ключей: включённая папка требует только путь.
                if (inputs.On && string.IsNullOrWhiteSpace(inputs.Name))
                    return new Problem("Choose the folder to turn backup folder copies on.",
                        OffsiteField.Name, true);
                return null;
        }
    }

    /// <summary>
    /// Что писать движку: <paramref name="saved"/>, где заменён только ввод этого места, а пустые
    /// поля стали <c>null</c>. Ключи других мест не передаются.
    /// </summary>
    internal static OffsiteBackupSettingsPayload Payload(
        OffsiteBackupConfiguration saved, OffsiteTargetKind kind, OffsiteLocationInputs inputs)
    {
        // The result is ignored. Text that is not a valid count leaves retention null.
        OffsiteAutosaveRules.TryReadRetention(inputs.Retention, out int? retention);
        var other = new OffsiteS3SettingsPayload(
            saved.S3Enabled, saved.S3Endpoint, saved.S3Region, saved.S3BucketName,
            saved.S3RetentionCount, null, null, false);
        var payload = new OffsiteBackupSettingsPayload(
            saved.B2Enabled, saved.B2BucketName, saved.B2RetentionCount, null, null, false,
            saved.DriveEnabled, saved.DriveFolder, saved.DriveRetentionCount, other);
        // Only the arm for this kind takes the inputs. Any kind but B2 and S3 writes the backup
        // folder fields.
        return kind switch
        {
            OffsiteTargetKind.BackblazeB2 => payload with
            {
                B2Enabled = inputs.On, B2BucketName = Blank(inputs.Name),
                B2RetentionCount = retention, B2KeyId = Blank(inputs.KeyId),
                B2ApplicationKey = Blank(inputs.Secret)
            },
            OffsiteTargetKind.S3 => payload with
            {
                S3 = new OffsiteS3SettingsPayload(
                    inputs.On, Blank(inputs.Endpoint), Blank(inputs.Region),
                    Blank(inputs.Name), retention, Blank(inputs.KeyId),
                    Blank(inputs.Secret), false)
            },
            _ => payload with
            {
                DriveEnabled = inputs.On, DriveFolder = Blank(inputs.Name),
                DriveRetentionCount = retention
            }
        };
    }

    /// <summary>Рейл автосейва настроек интеграций: сообщение, участок и «ждём ввода».</summary>
    internal sealed record Problem(string Message, OffsiteField Field, bool Waiting);

    /// <summary>Участок, к которому относится сообщение движка; по умолчанию — имя.</summary>
    internal static OffsiteField FieldFor(string message)
    {
        // The checks run in this order and the first match wins. Secret comes before key ID, so a
        // message asking for the key ID and the secret access key maps to Secret. The narrow
        // phrase "application key has" keeps "key ID and application key" on KeyId.
        if (message.Contains("Copies to keep", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("retention", StringComparison.OrdinalIgnoreCase))
            return OffsiteField.Retention;
        if (message.Contains("endpoint", StringComparison.OrdinalIgnoreCase)) return OffsiteField.Endpoint;
        if (message.Contains("region", StringComparison.OrdinalIgnoreCase)) return OffsiteField.Region;
        if (message.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("application key has", StringComparison.OrdinalIgnoreCase))
            return OffsiteField.Secret;
        if (message.Contains("key ID", StringComparison.OrdinalIgnoreCase)) return OffsiteField.KeyId;
        return OffsiteField.Name;
    }

    /// <summary>Пустое или пробельное значение — <c>null</c>, иначе значение без пробелов по краям.</summary>
    private static string? Blank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Число копий из строки: целое без знака и разделителей, пробелы по краям допустимы.
    /// Пустая строка это <c>null</c>, не ошибка; <c>false</c> — не число или число вне
    /// допустимых границ.
    /// </summary>
    internal static bool TryReadRetention(string? text, out int? value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // NumberStyles.None refuses signs, separators and any whitespace, so the text is trimmed
        // first. " 30 " gives 30, while "+5", "1,000", "0", "1001" and values too big for int give
        // false.
        bool valid = int.TryParse(text.Trim(),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int count)
            && count is >= MinRetained and <= MaxRetained;
        if (!valid) return false;
        value = count;
        return true;
    }
}
