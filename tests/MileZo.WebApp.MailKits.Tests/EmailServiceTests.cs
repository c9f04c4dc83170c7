using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Xunit;
using Attachment = System.Net.Mail.Attachment;
namespace MileZo.WebApp.MailKits.Tests;
public class EmailServiceTests
{
    private static Dictionary<string, string?> Settings(int port, string section = "EmailSetting", string? user = null, string? password = null) => new()
    {
        [$"{section}:SmtpServer"] = "127.0.0.1",
        [$"{section}:SmtpPort"] = port.ToString(),
        [$"{section}:SmtpUsername"] = user,
        [$"{section}:SmtpPassword"] = password,
    };

    private static IEmailService CreateService(Dictionary<string, string?> settings, string? configSectionName = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = configSectionName == null
            ? new ServiceCollection().AddMailKit(configuration)
            : new ServiceCollection().AddMailKit(configuration, configSectionName);
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IEmailService>();
    }

    private static EmailMessage Message() => new()
    {
        FromAddresses = [MailboxAddress.Parse("from@example.com")],
        ToAddresses = [MailboxAddress.Parse("to@example.com")],
        Subject = "Hello",
        TextBody = "Text",
    };

    [Fact]
    public async Task AddMailKit_BindsTheDefaultSectionOrTheNamedOne()
    {
        await using var server = new TestSmtpServer();
        await CreateService(Settings(server.Port)).SendAsync(Message());

        // The default section points at a closed port, so only the named section can reach the server.
        var settings = new Dictionary<string, string?>(Settings(server.Port, "Mail").Concat(Settings(1)));
        await CreateService(settings, "Mail").SendAsync(Message());

        Assert.Equal(2, server.Received.Count);
    }

    [Fact]
    public async Task SendAsync_DeliversAddressesBodiesAndAttachments()
    {
        await using var server = new TestSmtpServer();
        var message = new EmailMessage
        {
            FromAddresses = [new MailboxAddress("First", "first@example.com"), MailboxAddress.Parse("second@example.com")],
            ToAddresses = [MailboxAddress.Parse("to1@example.com"), MailboxAddress.Parse("to2@example.com")],
            CcAddresses = [MailboxAddress.Parse("cc@example.com")],
            BccAddresses = [MailboxAddress.Parse("bcc@example.com")],
            Subject = "Report",
            TextBody = "plain text",
            HtmlBody = "<p>html</p>",
            Attachments =
            [
                new Attachment(new MemoryStream("one"u8.ToArray()), "a.txt"),
                new Attachment(new MemoryStream("two"u8.ToArray()), "b.txt"),
            ],
        };

        await CreateService(Settings(server.Port)).SendAsync(message);

        var (recipients, received, _) = Assert.Single(server.Received);
        Assert.Equal(["to1@example.com", "to2@example.com", "cc@example.com", "bcc@example.com"], recipients);
        Assert.Equal(["first@example.com", "second@example.com"], received.From.Mailboxes.Select(m => m.Address));
        Assert.Equal(["to1@example.com", "to2@example.com"], received.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("cc@example.com", Assert.Single(received.Cc.Mailboxes).Address);
        Assert.False(received.Headers.Contains(HeaderId.Bcc));
        Assert.Equal("first@example.com", received.Sender.Address);
        Assert.Equal("Report", received.Subject);
        Assert.IsType<MultipartAlternative>(((Multipart)received.Body)[0]);
        Assert.Equal("plain text", received.TextBody.TrimEnd());
        Assert.Equal("<p>html</p>", received.HtmlBody.TrimEnd());
        var attachments = received.Attachments.Cast<MimePart>().ToList();
        Assert.Equal(["a.txt", "b.txt"], attachments.Select(a => a.FileName));
        Assert.Equal(["one", "two"], attachments.Select(a => new StreamReader(a.Content.Open()).ReadToEnd()));
    }

    [Fact]
    public async Task SendAsync_WritesTheRequestedHeadersOnly()
    {
        await using var server = new TestSmtpServer();
        var service = CreateService(Settings(server.Port));

        await service.SendAsync(
            Message(),
            senderSignature: new string('s', 128),
            priority: MessagePriority.Urgent,
            importance: MessageImportance.High,
            replyTo: MailboxAddress.Parse("reply@example.com"),
            requestDeliveryReceipt: true,
            requestReadReceipt: true,
            customMessageId: "custom-id@example.com");
        await service.SendAsync(Message(), senderSignature: new string('s', 129));

        Assert.True(server.Received.TryDequeue(out var requested));
        var headers = requested.Message.Headers;
        Assert.Equal(MessagePriority.Urgent, requested.Message.Priority);
        Assert.Equal(MessageImportance.High, requested.Message.Importance);
        Assert.Equal("reply@example.com", Assert.Single(requested.Message.ReplyTo.Mailboxes).Address);
        Assert.Equal("from@example.com", headers[HeaderId.ReturnReceiptTo]);
        Assert.Equal("from@example.com", headers[HeaderId.DispositionNotificationTo]);
        Assert.Equal("custom-id@example.com", requested.Message.MessageId);
        Assert.Equal(new string('s', 128), headers["sender-signature"]);

        Assert.True(server.Received.TryDequeue(out var defaults));
        Assert.Empty(defaults.Message.ReplyTo);
        Assert.False(defaults.Message.Headers.Contains(HeaderId.ReturnReceiptTo));
        Assert.False(defaults.Message.Headers.Contains(HeaderId.DispositionNotificationTo));
        Assert.False(defaults.Message.Headers.Contains("sender-signature"));
    }

    [Fact]
    public async Task SendAsync_LogsInOnlyWithUsernameAndPassword()
    {
        await using var server = new TestSmtpServer();

        await CreateService(Settings(server.Port, user: "user", password: "secret")).SendAsync(Message());
        await CreateService(Settings(server.Port, user: "user", password: "")).SendAsync(Message());

        Assert.Equal(("user", "secret"), Assert.Single(server.Logins));
        Assert.Equal(2, server.Received.Count);
    }

    [Fact]
    public async Task SendAsync_ChecksTheCertificateUnlessToldToIgnoreIt()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var selfSigned = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
        await using var server = new TestSmtpServer(certificate);
        var service = CreateService(Settings(server.Port));

        await Assert.ThrowsAsync<SslHandshakeException>(() => service.SendAsync(Message(), SecureSocketOptions.StartTls));
        await service.SendAsync(Message(), SecureSocketOptions.StartTls, ignoreCertificateValidation: true);

        Assert.True(Assert.Single(server.Received).Secure);
    }

    [Fact]
    public async Task SendAsync_HandsTheSendingClientToClientBuilder()
    {
        await using var server = new TestSmtpServer();
        SmtpClient? built = null;
        object? sentBy = null;

        await CreateService(Settings(server.Port)).SendAsync(Message(), clientBuilder: client =>
        {
            built = client;
            client.MessageSent += (sender, _) => sentBy = sender;
        });

        Assert.NotNull(built);
        Assert.Same(built, sentBy);
    }

    [Fact]
    public async Task SendAsync_RejectsInvalidMessagesBeforeConnecting()
    {
        await using var server = new TestSmtpServer();
        var service = CreateService(Settings(server.Port));
        var noFrom = Message();
        noFrom.FromAddresses.Clear();
        var noRecipients = Message();
        noRecipients.ToAddresses.Clear();

        await Assert.ThrowsAsync<ArgumentNullException>(() => service.SendAsync(null!));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SendAsync(noFrom));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SendAsync(noRecipients));

        Assert.Equal(0, server.Sessions);
    }
}
