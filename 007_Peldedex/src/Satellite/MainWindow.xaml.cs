/*
 * Runs the Satellite window: on load it starts a SatelliteReceiver listener, then reads
 * satellite-bootstrap.json from beside the executable and, if the file is valid, fills the host
 * fields and pairs with the Host automatically. Pairing posts the pairing code and the receiver's
 * base address to the Host, and the result is shown in the status text and a connection badge. The
 * receiver reports back through UpdateStatus, which moves onto the UI thread and turns status
 * phrases into badge text and a progress value. The receiver must start before pairing, because
 * its BaseAddress is sent to the Host.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;

namespace Peldedex.Satellite;

public partial class MainWindow
{
    /// <summary>
    /// Created in the constructor with UpdateStatus as its callback, so receiver messages drive the
    /// UI.
    /// </summary>
    private readonly SatelliteReceiver _receiver;
    /// <summary>
    /// Shared by every pairing request; a request taking longer than 12 seconds throws and is
    /// reported by ConnectToHostAsync's catch.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    public MainWindow()
    {
        InitializeComponent();
        ApplyNativeCaption();
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        Title = "Peldedex Satellite " + version;
        _receiver = new SatelliteReceiver(AppContext.BaseDirectory, UpdateStatus);
        // The listener starts before the bootstrap is read because pairing sends
        // _receiver.BaseAddress. A startup failure is appended to a log beside the executable and
        // passed to UpdateStatus, whose 'listener could not start' check also copies it into
        // StatusText.
        Loaded += async (_, _) =>
        {
            try
            {
                await _receiver.StartAsync();
                var bootstrap = await TryReadBootstrapAsync();
                if (bootstrap is not null)
                {
                    HostAddressText.Text = bootstrap.HostAddress;
                    PairingCodeText.Password = bootstrap.PairToken;
                    StatusText.Text = "Using the Host-paired Satellite package. Connecting automatically…";
                    await ConnectToHostAsync(bootstrap.HostPort, automatic: true);
                }
            }
            catch (Exception exception)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "Peldedex.Satellite.log"),
                    DateTimeOffset.UtcNow.ToString("O") + " Satellite listener startup failed: " + exception + Environment.NewLine);
                UpdateStatus("Satellite listener could not start: " + exception.Message);
            }
        };
        Closed += async (_, _) => await _receiver.DisposeAsync();
    }

    private void ApplyNativeCaption()
    {
        // Waits for SourceInitialized because the window handle does not exist before then; on
        // builds below 22000, or with no handle, the caption keeps its default look.
        SourceInitialized += (_, _) =>
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            {
                return;
            }

            var windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }

            const int borderColor = 34;
            const int captionColor = 35;
            const int textColor = 36;
            var borderAccent = 0x003373b8;
            var captionSurface = 0x001c375a;
            var white = 0x00ffffff;
            // The returned HRESULTs are not checked.
            DwmSetWindowAttribute(windowHandle, borderColor, ref borderAccent, sizeof(int));
            DwmSetWindowAttribute(windowHandle, captionColor, ref captionSurface, sizeof(int));
            DwmSetWindowAttribute(windowHandle, textColor, ref white, sizeof(int));
        };
    }

    /// <summary>
    /// Manual connects always use port 8080, while the bootstrap path uses the port from the file.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e) =>
        await ConnectToHostAsync(8080, automatic: false);

    private async Task ConnectToHostAsync(int hostPort, bool automatic)
    {
        var hostAddress = HostAddressText.Text.Trim();
        var pairingCode = PairingCodeText.Password;
        if (string.IsNullOrWhiteSpace(hostAddress) || string.IsNullOrWhiteSpace(pairingCode))
        {
            StatusText.Text = "Enter the host LAN IP and the pairing code displayed by Peldedex Host.";
            return;
        }

        // Disabled while the request runs so clicks cannot send overlapping pair requests; the
        // finally block re-enables it on every path.
        ConnectButton.IsEnabled = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"http://{hostAddress}:{hostPort}/api/satellites/pair");
            request.Content = JsonContent.Create(new
            {
                pairingCode,
                satelliteAddress = _receiver.BaseAddress
            });
            // The pairing code is sent both in the JSON body and in this header.
            request.Headers.Add("X-Peldedex-Satellite-Pairing-Code", pairingCode);
            var response = await _httpClient.SendAsync(request);
            // The body is parsed before the status code is checked, so a non-JSON or empty error
            // body throws and is reported by the catch instead of the rejection message.
            var result = await response.Content.ReadFromJsonAsync<SatellitePairResponse>();
            if (response.IsSuccessStatusCode && result is not null)
            {
                ShowConnectionBadge("Connected · Ready for staging");
                StatusText.Text = "Connected to " + result.ComputerName +
                                  ". This Satellite is ready for host staging.";
            }
            else
            {
                HideConnectionBadge();
                StatusText.Text = automatic
                    ? "The Host-paired package was not accepted. Open Advanced / Troubleshooting to enter the Host details manually."
                    : "Peldedex Host did not accept this Satellite. Confirm its LAN address and pairing code.";
            }
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not connect to Peldedex Host: " + exception.Message;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    private static async Task<SatelliteBootstrap?> TryReadBootstrapAsync()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "satellite-bootstrap.json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var bootstrap = await JsonSerializer.DeserializeAsync<SatelliteBootstrap>(stream);
            // A file is used only if host address and token are non-empty and the port is 1–65535.
            // For example, port 0 or 70000 gives null, and so does a missing property or a JSON
            // null document.
            return bootstrap is { HostAddress.Length: > 0, PairToken.Length: > 0, HostPort: > 0 and <= 65535 }
                ? bootstrap
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        UpdateStatus(_receiver.Status);

    /// <summary>
    /// The receiver may call this off the UI thread, so all work goes through Dispatcher.Invoke,
    /// which blocks the caller until the update finishes.
    /// </summary>
    private void UpdateStatus(string status)
    {
        Dispatcher.Invoke(() =>
        {
            // StatusText takes only the ready and start-failure messages, while TransferText shows
            // every message.
            if (status.Contains("receiver is ready", StringComparison.OrdinalIgnoreCase) ||
                status.Contains("listener could not start", StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = status;
            }
            TransferText.Text = status;
            // 'started' is checked first and wins over the staged phrases; a staged message also
            // clears StatusText.
            if (status.Contains("started on this Satellite", StringComparison.OrdinalIgnoreCase))
            {
                ShowConnectionBadge("Connected · Running");
            }
            else if (status.Contains("ready for transfer", StringComparison.OrdinalIgnoreCase) ||
                     status.Contains("staged", StringComparison.OrdinalIgnoreCase) ||
                     status.Contains("is stopped", StringComparison.OrdinalIgnoreCase))
            {
                ShowConnectionBadge("Connected · Staged");
                StatusText.Text = string.Empty;
            }

            // One to three digits before % set the bar, so 'Receiving 45%' gives 45 and '150%'
            // clamps to 100. Because of \b, 'x12%' and '1234%' do not match.
            var match = System.Text.RegularExpressions.Regex.Match(status, @"\b(\d{1,3})%");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
            {
                TransferProgress.Value = Math.Clamp(percent, 0, 100);
                return;
            }

            // With no percentage, these phrases reset the bar to 0 or fill it to 100; other
            // messages leave it unchanged.
            if (status.StartsWith("Receiving staged game archive", StringComparison.OrdinalIgnoreCase))
            {
                TransferProgress.Value = 0;
                return;
            }

            if (status.StartsWith("Received and prepared", StringComparison.OrdinalIgnoreCase))
            {
                TransferProgress.Value = 100;
            }
        });
    }

    private void ShowConnectionBadge(string text)
    {
        ConnectionBadgeText.Text = text;
        ConnectionBadge.Visibility = Visibility.Visible;
    }

    private void HideConnectionBadge() => ConnectionBadge.Visibility = Visibility.Collapsed;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr windowHandle, int attribute,
        ref int attributeValue, int attributeSize);

    private sealed record SatellitePairResponse(string ComputerName);
    /// <summary>
    /// Bound from the bootstrap file by JsonSerializer with default options, so property names must
    /// match case exactly.
    /// </summary>
    private sealed record SatelliteBootstrap(string HostAddress, int HostPort, string HostId,
        string PairToken, string HostFingerprint);
}
