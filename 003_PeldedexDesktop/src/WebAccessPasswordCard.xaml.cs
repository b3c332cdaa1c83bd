using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>
/// The one place the signed-in customer turns the Web Control password on, changes it, or turns it off.
/// </summary>
public partial class WebAccessPasswordCard : UserControl
{
    /// <summary>
    /// The card's own view model, readable by the page's refresh code.
    /// </summary>
    internal WebAccessPasswordViewModel? ViewModel { get; private set; }

    /// <summary>Starts a new instance of the WebAccessPasswordCard class.</summary>
    public WebAccessPasswordCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the card to the same desktop shell the page itself was given.
    /// </summary>
    /// <param name="shell">The shell.</param>
    internal void Attach(IDesktopShell shell)
    {
        // The XAML bindings to CanSet, CanClear and Status resolve against this view model. The
        // click handlers assume Attach has already run.
        ViewModel = new WebAccessPasswordViewModel(shell);
        DataContext = ViewModel;
    }

    /// <summary>
    /// Typing enables Save only for a password that already passes the one shared validation, so Save never
    /// opens only to be refused again for a reason already visible on the card.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private void WebAccessPasswordInputChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so both boxes are read on every change, and a
        // change in either one re-checks the pair.
        ViewModel?.InputChanged(WebAccessPasswordBox.Password, WebAccessPasswordConfirmBox.Password);
    }

    /// <summary>
    /// Set password.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private async void SetWebAccessPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (await ViewModel!
            .SetAsync(WebAccessPasswordBox.Password, WebAccessPasswordConfirmBox.Password)
            .ConfigureAwait(true))
        {
            // The password must not keep sitting in the input boxes once it has been saved.
            WebAccessPasswordBox.Clear();
            // Clearing raises PasswordChanged, so InputChanged runs with empty text. That turns
            // Set off and leaves the status that ShowState just wrote.
            WebAccessPasswordConfirmBox.Clear();
        }
    }

    /// <summary>
    /// Turn password off.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private async void ClearWebAccessPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // ClearAsync asks for confirmation itself and returns without sending if the user
        // declines.
        await ViewModel!.ClearAsync().ConfigureAwait(true);
    }
}
