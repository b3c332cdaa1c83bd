/*
 * Restricts a TextBox to the ASCII digits 0–9. It filters typed text, swallows the Space key,
 * reduces pasted text to its digits and turns off the input method. Each call to Attach adds
 * another set of handlers to the box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Peldedex.Desktop;

internal static class DigitsOnlyInput
{
    internal static void Attach(TextBox box)
    {
        box.PreviewTextInput += (_, e) => e.Handled = !IsDigits(e.Text);
        box.PreviewKeyDown += (_, e) =>
        {
            // Space is blocked at the key level as well as through the text-input filter.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        };
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            string? pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (pasted is null)
            {
                e.CancelCommand();
                return;
            }

            string digits = KeepDigits(pasted);
            // A paste of digits only goes through unchanged. Any other paste is cancelled and its
            // digits replace the selection, so "12-34" inserts "1234" and text with no digits
            // inserts nothing.
            if (digits == pasted)
            {
                return;
            }

            e.CancelCommand();
            if (digits.Length > 0)
            {
                box.SelectedText = digits;
            }
        });
        InputMethod.SetIsInputMethodEnabled(box, false);
    }

    /// <summary>
    /// Empty text counts as not digits, so an empty input event is blocked; char.IsAsciiDigit also
    /// rejects non-ASCII digits.
    /// </summary>
    internal static bool IsDigits(string text) => text.Length > 0 && text.All(char.IsAsciiDigit);

    internal static string KeepDigits(string text) => new string(text.Where(char.IsAsciiDigit).ToArray());
}
