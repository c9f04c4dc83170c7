/*
 * Turns an EmailMessage into a MIME message with MimeKit and delivers it over SMTP with MailKit,
 * using the server address, port and credentials bound into EmailSetting. SendAsync runs three
 * steps in a fixed order: validate the input, build the MimeMessage (addresses, headers, then body
 * and attachments), and finally open a fresh SmtpClient, connect, optionally authenticate and
 * send. No client or connection is kept between calls; each send creates, uses and disposes its
 * own SmtpClient.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
namespace MileZo.WebApp.MailKits;
/// <summary>
/// 邮件服务
/// </summary>
public class EmailService : IEmailService
{
    /// <summary>
    /// Upper bound on the optional "sender-signature" header; longer values are dropped without any
    /// error.
    /// </summary>
    private const int MaxSenderSignatureLength = 128;
    private readonly EmailSetting _emailConfiguration;

    /// <summary>
    /// 创建 <see cref="EmailService"/> 实例.
    /// </summary>
    /// <param name="emailConfigurationOptions">邮件配置项</param>

    public EmailService(IOptions<EmailSetting> emailConfigurationOptions)
    {
        if (emailConfigurationOptions == null)
        {
            throw new ArgumentNullException(nameof(emailConfigurationOptions));
        }
        // The options value is read once here, so each later send uses the settings as they were
        // when this instance was created.
        this._emailConfiguration = emailConfigurationOptions.Value;
    }

    /// <summary>
    /// 发送邮件
    /// </summary>
    /// <param name="emailMessage">邮件传输对象</param>
    /// <param name="secureSocketOptions">连接协议,默认自动协商</param>
    /// <param name="ignoreCertificateValidation">忽略服务器证书验证,默认 false </param>
    /// <param name="enableLogger">开启日志记录,默认 false </param>
    /// <param name="clientBuilder">自定义 配置 SmtpClient,配置订阅事件或断点,默认 null </param>
    /// <param name="senderSignature">发送方自定义签名,默认 null</param>
    /// <param name="priority">邮件优先级,默认正常</param>
    /// <param name="importance">邮件重要程度,默认正常</param>
    /// <param name="replyTo">回复地址，可选,默认使用发件人地址</param>
    /// <param name="requestDeliveryReceipt">请求已送达回执(发送方自定义Header)，默认 false</param>
    /// <param name="requestReadReceipt">请求已读回执(发送方自定义Header),默认 false</param>  
    /// <param name="customMessageId">自定义邮件唯一ID</param>
    /// <param name="cancellationToken">取消异步任务</param>
    /// <returns>A task that represents the asynchronous send operation.</returns>
    /// <remarks>
    /// <para>
    /// 邮件头 X-Priority：
    /// 1：urgent,High,2;
    /// 3：normal,Normal,3;
    /// 5：non-urgent,low,4
    /// </para>
    /// <para>
    /// 邮件头 Importance：
    /// High,"high","1";
    /// Normal,"normal","3"
    /// Low:"low","5"
    /// </para>
    /// <para>
    /// 取值传递到 Priority/Importance 不一致问题:
    /// MailKit EncodeMessagePriority
    /// * 直接从 Header 赋值会覆盖 Priority/Importance
    /// * 会转为大写字符串 比如 "H","1"
    /// </para>
    /// </remarks>
    public async Task SendAsync(
        EmailMessage emailMessage,
        SecureSocketOptions secureSocketOptions = SecureSocketOptions.Auto,
        bool ignoreCertificateValidation = false,
        bool enableLogger = false,
        Action<SmtpClient>? clientBuilder = null,
        string? senderSignature = null,
        MessagePriority priority = MessagePriority.Normal,
        MessageImportance importance = MessageImportance.Normal,
        MailboxAddress? replyTo = null,
        bool requestDeliveryReceipt = false,
        bool requestReadReceipt = false,
        string? customMessageId = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs first, so a bad message fails before any MIME building or network work
        // starts.
        ValidateEmailMessage(emailMessage);

        var message = await BuildMimeMessage(
            emailMessage,
            priority,
            importance,
            replyTo,
            requestDeliveryReceipt,
            requestReadReceipt,
            customMessageId,
            senderSignature,
            cancellationToken);

        await SendMessageAsync(
            message,
            secureSocketOptions,
            ignoreCertificateValidation,
            enableLogger,
            clientBuilder,
            cancellationToken);
    }

    /// <summary>
    /// Requires a non-null message, at least one From address and at least one recipient across To,
    /// Cc and Bcc together, so a message with only a Bcc address passes.
    /// </summary>
    private static void ValidateEmailMessage(EmailMessage emailMessage)
    {
        if (emailMessage == null)
        {
            throw new ArgumentNullException(nameof(emailMessage));
        }

        if (!emailMessage.FromAddresses.Any())
        {
            throw new ArgumentException("不能为空", nameof(emailMessage.FromAddresses));
        }

        if (!emailMessage.ToAddresses.Any() &&
            !emailMessage.CcAddresses.Any() &&
            !emailMessage.BccAddresses.Any())
        {
            throw new ArgumentException("To/Cc/Bcc不能都为空", nameof(emailMessage));
        }
    }

    private static async Task<MimeMessage> BuildMimeMessage(
        EmailMessage emailMessage,
        MessagePriority priority,
        MessageImportance importance,
        MailboxAddress? replyTo,
        bool requestDeliveryReceipt,
        bool requestReadReceipt,
        string? customMessageId,
        string? senderSignature,
        CancellationToken cancellationToken)
    {
        var message = new MimeMessage();

        // Each address is copied into a new MailboxAddress carrying only Name and Address, so the
        // MimeMessage holds its own instances rather than the caller's objects.
        message.To.AddRange(emailMessage.ToAddresses.Select(address => new MailboxAddress(address.Name, address.Address)));
        message.From.AddRange(emailMessage.FromAddresses.Select(address => new MailboxAddress(address.Name, address.Address)));
        message.Cc.AddRange(emailMessage.CcAddresses.Select(address => new MailboxAddress(address.Name, address.Address)));
        message.Bcc.AddRange(emailMessage.BccAddresses.Select(address => new MailboxAddress(address.Name, address.Address)));

        // First() cannot throw here because ValidateEmailMessage already rejected an empty
        // FromAddresses list.
        var firstFromAddress = emailMessage.FromAddresses.First();
        // With two From addresses, say A and B, the Sender header names A, identifying which one
        // actually sent the message.
        message.Sender = new MailboxAddress(firstFromAddress.Name, firstFromAddress.Address);
        message.Subject = emailMessage.Subject;

        // Priority and Importance are set through MimeKit's properties, which write the matching
        // headers for MailKit.
        message.Priority = priority;
        message.Importance = importance;
        if (replyTo != null)
        {
            message.ReplyTo.Add(replyTo);
        }

        // Delivery and read receipts are always directed to the first From address, not to the
        // reply-to address.
        ConfigureReceipts(message, firstFromAddress.Address, requestDeliveryReceipt, requestReadReceipt);

        // A null or empty id leaves MimeKit's own generated Message-Id in place.
        if (!string.IsNullOrEmpty(customMessageId))
        {
            message.MessageId = customMessageId;
        }

        // Example: a 128-character signature is added as a header; a 129-character one is silently
        // skipped.
        if (!string.IsNullOrEmpty(senderSignature) && senderSignature.Length <= MaxSenderSignatureLength)
        {
            message.Headers.Add("sender-signature", senderSignature);
        }

        // The body is built last, after all headers are set.
        message.Body = await BuildMessageBody(emailMessage, cancellationToken);

        return message;
    }
    /// <summary>
    /// Adds Return-Receipt-To and Disposition-Notification-To headers, each only when its flag is
    /// true; with both false the message is left unchanged.
    /// </summary>
    private static void ConfigureReceipts(
        MimeMessage message,
        string senderAddress,
        bool requestDeliveryReceipt,
        bool requestReadReceipt)
    {
        if (requestDeliveryReceipt)
        {
            message.Headers.Add(HeaderId.ReturnReceiptTo, senderAddress);

        }

        if (requestReadReceipt)
        {
            message.Headers.Add(HeaderId.DispositionNotificationTo, senderAddress);

        }
    }

    /// <summary>
    /// BodyBuilder combines whichever of the HTML and text bodies are set, plus attachments, into a
    /// single MIME body; when both bodies are present MimeKit produces a multipart/alternative
    /// part.
    /// </summary>
    private static async Task<MimeEntity> BuildMessageBody(EmailMessage emailMessage, CancellationToken cancellationToken)
    {
        var bodyBuilder = new BodyBuilder
        {
            HtmlBody = emailMessage.HtmlBody,
            TextBody = emailMessage.TextBody
        };

        // A null attachment list is treated like an empty one and skipped.
        if (emailMessage.Attachments?.Any() == true)
        {
            foreach (var attachment in emailMessage.Attachments)
            {
                // Each attachment's content is read from its ContentStream under its Name, so the
                // stream must still be readable when the message is sent.
                await bodyBuilder.Attachments.AddAsync(
                    attachment.Name,
                    attachment.ContentStream,
                    cancellationToken);
            }
        }

        return bodyBuilder.ToMessageBody();
    }

    /// <summary>
    /// The client is created fresh for each call, and the using declaration disposes it after the
    /// finally block has disconnected it.
    /// </summary>
    private async Task SendMessageAsync(
        MimeMessage message,
        SecureSocketOptions secureSocketOptions,
        bool ignoreCertificateValidation,
        bool enableLogger,
        Action<SmtpClient>? clientBuilder,
        CancellationToken cancellationToken)
    {
        using var emailClient = CreateSmtpClient(enableLogger, ignoreCertificateValidation);

        try
        {
            // The caller's hook runs before ConnectAsync, so event handlers or settings it applies
            // cover the whole session.
            clientBuilder?.Invoke(emailClient);

            await emailClient.ConnectAsync(
                _emailConfiguration.SmtpServer,
                _emailConfiguration.SmtpPort,
                secureSocketOptions,
                cancellationToken);

            // Authentication must follow ConnectAsync, because the server's list of supported
            // mechanisms is only known after connecting.
            await AuthenticateIfNeededAsync(emailClient, cancellationToken);

            await emailClient.SendAsync(message, cancellationToken);
        }
        finally
        {
            // Runs on success and on failure; passing true sends QUIT so the server closes the
            // session cleanly.
            if (emailClient.IsConnected)
            {
                await emailClient.DisconnectAsync(true, cancellationToken);
            }
        }
    }

    private SmtpClient CreateSmtpClient(bool enableLogger, bool ignoreCertificateValidation)
    {
        // With logging on, the full SMTP transcript is written to standard output.
        var client = enableLogger
            ? new SmtpClient(new ProtocolLogger(Console.OpenStandardOutput()))
            : new SmtpClient();

        if (ignoreCertificateValidation)
        {
            client.CheckCertificateRevocation = false;
            // The callback accepts every server certificate, and revocation checking is turned off
            // alongside it.
            client.ServerCertificateValidationCallback = (_, _, _, _)
                => true;
        }

        return client;
    }

    private async Task AuthenticateIfNeededAsync(
        SmtpClient emailClient,
        CancellationToken cancellationToken)
    {
        // If either the username or the password is null, empty or whitespace, no login is
        // attempted and the message is sent unauthenticated.
        if (string.IsNullOrWhiteSpace(_emailConfiguration.SmtpUsername) ||
               string.IsNullOrWhiteSpace(_emailConfiguration.SmtpPassword))
        {
            return;
        }

        // Removing XOAUTH2 stops MailKit from choosing that mechanism and treating the password as
        // an OAuth token.
        emailClient.AuthenticationMechanisms.Remove("XOAUTH2");
        await emailClient.AuthenticateAsync(
            _emailConfiguration.SmtpUsername,
            _emailConfiguration.SmtpPassword,
            cancellationToken);
    }
}
