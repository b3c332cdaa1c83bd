/*
 * Removes ANSI colour sequences of the form ESC [ digits-and-semicolons m from a line and leaves
 * every other character untouched, including other escape sequences.
 */
using System;
using System.Text;

namespace Peldedex.Core.Packages;

public static class TerminalColorCodes
{
    private const char Escape = '\u001b';

    public static string Strip(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // A line without ESC comes back as the same instance, skipping the copy.
        if (line.IndexOf(Escape) < 0)
        {
            return line;
        }

        var text = new StringBuilder(line.Length);
        for (var index = 0; index < line.Length; index++)
        {
            if (line[index] == Escape && index + 1 < line.Length && line[index + 1] == '[')
            {
                var end = index + 2;
                while (end < line.Length && line[end] is >= '0' and <= '9' or ';')
                {
                    end++;
                }

                if (end < line.Length && line[end] == 'm')
                {
                    index = end;
                    continue;
                }
            }

            text.Append(line[index]);
        }

        return text.ToString();
    }
}
