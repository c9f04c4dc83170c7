using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
namespace MileZo.WebApp.MailKits;
/// <summary>
/// 邮件服务
/// </summary>
public interface IEmailService
{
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
    Task SendAsync(EmailMessage emailMessage,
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
        CancellationToken cancellationToken = default);
}
