/*
 * Two string checks: whether a value is a usable command-line word, and whether it is plain YAML
 * text.
 */
namespace Peldedex.Core.Packages;

internal static class GameAdapterCommandLineWord {
    internal static bool IsValid(string value) {
        if(value is null) return false;
        // An empty string passes, but null does not.
        if(value.Length == 0) return true;
        if(value[0] is '+' or '-') return false;
        foreach(char character in value)
            if(character <= 32 || character > 126 || character == '"' || character == ')' || character == ',') return false;
        return true;
    }
}

internal static class GameAdapterYamlPlainText {
    internal static bool IsPlain(string value) {
        // Empty text counts as plain without running the path syntax check.
        return value.Length == 0 || GameAdapterYamlPathSyntax.IsPlainString(value);
    }
}
