using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop
{
    /// <summary>
    /// Asks to move the licence to this computer.
    /// </summary>
    public partial class LicenceTransferWindow : Window
    {
        /// <summary>What the page reports when it has accepted the request and is working on it.</summary>
        internal const string MovingToast = "Moving the licence to this PC…";

        /// <summary>
        /// What the page reports when the service has said no; the reason is inside it.
        /// </summary>
        internal const string NotMovedToast = "The licence was not moved. {0}";

        private readonly PeldedexServiceClient _client;
        private readonly Action<string, bool?> _feedback;
        private readonly Action<PeldedexEditionStatus> _applyEdition;
        private bool _busy;

        internal LicenceTransferWindow(
            PeldedexServiceClient client,
            Action<string, bool?> feedback,
            Action<PeldedexEditionStatus> applyEdition)
        {
            _client = client;
            _feedback = feedback;
            _applyEdition = applyEdition;

            InitializeComponent();
            PeldedexWindowChrome.Apply(this);
            NativeDialogPlacement.Attach(this);

            Loaded += (_, _) => CodeBox.Focus();
            // While a move is in flight, every close is cancelled, including the title bar and
            // Esc.
            Closing += (_, args) => args.Cancel = _busy;
        }

        /// <summary>True once the service has moved the licence.</summary>
        internal bool Moved { get; private set; }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A fresh start: a stale refusal must not stay standing against a code being rewritten.
            CodeBox.ClearValue(BorderBrushProperty);
            ProblemText.Visibility = Visibility.Collapsed;
        }

        private void NotNowButton_Click(object sender, RoutedEventArgs e) => Close();

        private async void MoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return; // Enter repeating, or the button being clicked twice, must not move it twice.
            }

            var entry = LicenceCodeEntry.Read(CodeBox.Text);

            if (entry.State != LicenceCodeEntryState.Complete)
            {
                Refused("That is not a Peldedex licence code. A code looks like KELD-XXXXX-XXXXX-XXXXX-XXXXX.");
                return;
            }

            _busy = true;
            MoveButton.IsEnabled = false;
            NotNowButton.IsEnabled = false;

            try
            {
                // Null marks progress; true and false mark success and refusal.
                _feedback(MovingToast, null);

                var result = await _client.SendAsync<ActivateLicenceCodePayload, LicenceActivationResult>(
                    PipeOperation.ActivateLicenceCode,
                    new ActivateLicenceCodePayload(entry.Code, null));

                // The returned edition is applied before Accepted is checked, so a refused move
                // still updates the edition.
                _applyEdition(result.Edition);

                if (!result.Accepted)
                {
                    Refused(result.Message);
                    return;
                }

                // Otherwise no success message is sent to feedback from here.
                if (result.Edition.IsDemo || result.Edition.Upgrade is null)
                {
                    _feedback(result.Message, true);
                }

                Moved = true;
                // _busy must be false before Close, or the Closing handler would cancel this
                // close.
                _busy = false;
                Close();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Refused(exception.Message);
            }
            finally
            {
                // This also runs after a successful Close and after an early return.
                _busy = false;
                MoveButton.IsEnabled = true;
                NotNowButton.IsEnabled = true;
            }
        }

        /// <summary>Keeps the dialog open and says, once, why the move did not happen.</summary>
        private void Refused(string reason)
        {
            CodeBox.BorderBrush = (System.Windows.Media.Brush)FindResource("BadBrush");
            ProblemText.Text = reason;
            ProblemText.Visibility = Visibility.Visible;

            // The reason goes in as an argument, so braces in it are not read as format items.
            _feedback(string.Format(CultureInfo.InvariantCulture, NotMovedToast, reason), false);
        }
    }
}
