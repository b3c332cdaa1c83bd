/*
 * Tests the weekly digest schedule and the email settings on a fresh service per test, and tests
 * the email transport against a one-session SMTP listener on loopback. The listener greets,
 * answers EHLO with or without STARTTLS, and on STARTTLS starts TLS with a freshly made
 * self-signed certificate and then stops reading. The theory passes the expected failure text and
 * the exact commands the client should have sent before giving up; the listener hands those
 * commands back as a task once its session ends.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;
using Peldedex.Service.Hosting;
using Peldedex.Service.Notifications;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// The weekly digest and email through the composed Service. What runs here stops short of a mail
/// server: composing the week reads the host's power plan through powercfg (Windows). The test email
/// goes from the saved settings, password protected for the current user, to a mail-server stand-in
/// on 127.0.0.1, up to the TLS it insists on.
/// </summary>
public sealed class WeeklyDigestEmailJobTests
{
    [Fact]
    public async Task The_schedule_is_saved_and_nothing_is_sent_without_a_channel_or_mail_server()
    {
        using var service = new ServiceUnderTest();

        var status = await service.CallAsync<WeeklyDigestStatusResult>(PipeOperation.SaveWeeklyDigestSettings,
            new WeeklyDigestSettings { Enabled = true, Day = DayOfWeek.Sunday, LocalTime = "18:30", SendToDiscord = false, SendByEmail = true });

        // IsType both asserts that NextDueAt has a value and unwraps it.
        var due = Assert.IsType<DateTimeOffset>(status.NextDueAt);
        // The next due time falls on Sunday at the saved local time, 18:30.
        Assert.Equal((DayOfWeek.Sunday, new TimeSpan(18, 30, 0)), (due.DayOfWeek, due.TimeOfDay));
        // Measured from now, the due time must fall within the coming seven days, as a weekly slot
        // always does.
        Assert.InRange(due - DateTimeOffset.Now, TimeSpan.Zero, TimeSpan.FromDays(7));
        // Only the digest was saved, so email still has no server, and a test send is refused with
        // the not-configured text.
        Assert.False(status.Email.Configured);
        var test = await service.SendAsync(PipeOperation.SendTestEmail);
        Assert.Equal(EmailNotificationChannel.NotConfiguredDetail, test.Error?.Message);

        // With both channels off, a send-now fails on the missing channel before any mail server
        // is involved.
        await service.CallAsync<WeeklyDigestStatusResult>(PipeOperation.SaveWeeklyDigestSettings,
            new WeeklyDigestSettings { Enabled = true, SendToDiscord = false, SendByEmail = false });
        var send = await service.SendAsync(PipeOperation.SendWeeklyDigestNow);
        Assert.StartsWith("Turn on Discord or email for the weekly digest", send.Error?.Message);
    }

    [Fact]
    public async Task Email_settings_are_changed_only_from_the_desktop_and_only_when_valid()
    {
        using var service = new ServiceUnderTest();
        // One valid settings object is varied per call, so each refusal has a single cause: the
        // client kind, a blank recipient, or a password containing a line break.
        var settings = new EmailSettings { Host = "127.0.0.1", FromAddress = "server@home.example", Recipients = ["ann@home.example"] };

        var fromWeb = await service.SendAsync(PipeOperation.SaveEmailSettings, new SaveEmailSettingsPayload(settings), PipeClientKind.Web);
        var noRecipient = await service.SendAsync(PipeOperation.SaveEmailSettings, new SaveEmailSettingsPayload(settings with { Recipients = [" "] }));
        var badPassword = await service.SendAsync(PipeOperation.SaveEmailSettings, new SaveEmailSettingsPayload(settings, Password: "a\r\nb"));

        Assert.Equal("Email server settings can be changed only in Peldedex Desktop.", fromWeb.Error?.Message);
        Assert.Equal("Enter between 1 and 10 recipient addresses.", noRecipient.Error?.Message);
        Assert.Equal("The mail server password is invalid.", badPassword.Error?.Message);
        // No secrets file exists after the three refusals, so none of them stored a password.
        Assert.False(File.Exists(service.Paths.EmailSecretsPath));
    }

    [Theory]
    [InlineData(false, "The mail server does not offer STARTTLS.", new[] { "EHLO peldedex" })]
    [InlineData(true, "The mail server's TLS certificate was not accepted.", new[] { "EHLO peldedex", "STARTTLS" })]
    public async Task The_mail_transport_signs_in_and_sends_only_over_trusted_TLS(bool offersStartTls, string failure, string[] commands)
    {
        // The listener begins accepting in its constructor, so it is ready before the service
        // sends the test email.
        using var server = new MailServerStandIn(offersStartTls);
        using var service = new ServiceUnderTest();
        var saved = await service.CallAsync<EmailStatusResult>(PipeOperation.SaveEmailSettings, new SaveEmailSettingsPayload(new EmailSettings
        {
            Host = "127.0.0.1", Port = server.Port, Username = "ann", FromAddress = "server@home.example", Recipients = ["ann@home.example"],
        }, Password: "secret"));

        var refused = await service.SendAsync(PipeOperation.SendTestEmail);

        // The password is saved and reported as present, yet the recorded commands show no sign-in
        // was ever attempted.
        Assert.True(saved.HasPassword);
        Assert.Equal("The test email was not sent. " + failure, refused.Error?.Message);
        // Awaiting Commands waits for the session to end; the expected lists contain no AUTH or
        // mail command, so nothing was sent in clear or after the failed handshake.
        Assert.Equal(commands, await server.Commands);
    }

    /// <summary>
    /// One SMTP session on 127.0.0.1: a greeting, EHLO with or without STARTTLS, and STARTTLS with a
    /// certificate nobody trusts. It records each plain-text command it was sent.
    /// </summary>
    private sealed class MailServerStandIn : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free loopback port, which Port reads back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public MailServerStandIn(bool offersStartTls)
        {
            _listener.Start();
            // ServeAsync runs synchronously up to its first await, so the accept is already
            // pending when the constructor returns; the task is kept so it can later yield the
            // command list.
            Commands = ServeAsync(offersStartTls);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Task<List<string>> Commands { get; }

        public void Dispose() => _listener.Stop();

        private async Task<List<string>> ServeAsync(bool offersStartTls)
        {
            var commands = new List<string>();
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, leaveOpen: true);
            // CRLF line ends and AutoFlush send each reply out whole, in the line format SMTP
            // uses.
            await using var writer = new StreamWriter(stream, leaveOpen: true) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 stand-in ready");
            while (await reader.ReadLineAsync() is { } line)
            {
                commands.Add(line);
                if (line.StartsWith("EHLO", StringComparison.Ordinal))
                {
                    // A multi-line EHLO reply marks continuation lines with a dash and the last
                    // line with a space; STARTTLS is listed only when it is offered.
                    await writer.WriteLineAsync(offersStartTls ? "250-stand-in\r\n250-STARTTLS\r\n250 AUTH PLAIN" : "250-stand-in\r\n250 AUTH PLAIN");
                }
                else if (line == "STARTTLS")
                {
                    await writer.WriteLineAsync("220 go ahead");
                    // leaveInnerStreamOpen leaves the network stream for the client's using block
                    // to close.
                    using var tls = new SslStream(stream, leaveInnerStreamOpen: true);
                    try
                    {
                        // The client is expected to reject this certificate, so an IO or
                        // authentication failure of the handshake is caught and ignored.
                        await tls.AuthenticateAsServerAsync(Certificate());
                    }
                    catch (Exception exception) when (exception is IOException or System.Security.Authentication.AuthenticationException)
                    {
                    }
                    // The session ends after STARTTLS whatever the handshake did, so no command
                    // sent after it is ever read or recorded.
                    break;
                }
                else
                {
                    // Every other plain command gets a generic 250 reply.
                    await writer.WriteLineAsync("250 ok");
                }
            }
            return commands;
        }

        private static X509Certificate2 Certificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Exporting to PFX and loading it back gives a certificate, with its private key, that
            // no longer depends on the disposed key and created objects and that SslStream can use
            // as a server certificate.
            return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        }
    }
}
