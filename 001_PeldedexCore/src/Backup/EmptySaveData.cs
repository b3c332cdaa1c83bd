namespace Peldedex.Core.Backup;

/// <summary>The refusal a save store gives when the save folder holds no world to back up.</summary>
public static class EmptySaveData
{
    public const string Message = "There is no world to back up.";

    public static bool Is(Exception exception) => exception is InvalidDataException { Message: Message };
}
