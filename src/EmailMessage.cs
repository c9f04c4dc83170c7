using System.Net.Mail;
using MimeKit;
namespace MileZo.WebApp.MailKits;
/// <summary>
 /// 邮件
 /// </summary>
public class EmailMessage
{
    /// <summary>
    /// 发送人地址 
    /// </summary>
    public List<MailboxAddress> FromAddresses { get; set; }
    /// <summary>
    /// 收件人地址
    /// </summary>
    public List<MailboxAddress> ToAddresses { get; set; }
    /// <summary>
    /// 抄送人地址
    /// </summary>
    public List<MailboxAddress> CcAddresses { get; set; }
    /// <summary>
    /// 暗抄送人
    /// </summary>
    public List<MailboxAddress> BccAddresses { get; set; }
    /// <summary>
    ///  邮件 主题
    /// </summary>
    public string Subject { get; set; }
    /// <summary>
    /// 弃用,替换为HtmlBody
    /// </summary>
    [Obsolete("Use HtmlBody replacement")]
    public string Content { get { return this.HtmlBody; } set { this.HtmlBody = value; } }
    /// <summary>
    /// 邮件文本内容
    /// </summary>
    public string TextBody { get; set; }
    /// <summary>
    /// 邮件HTML内容
    /// </summary>
    public string HtmlBody { get; set; }
    /// <summary>
    /// 附件
    /// </summary>
    public List<Attachment> Attachments { get; set; }

    /// <summary>
    /// Every list starts empty rather than null, so the service can call Any and First on the
    /// address lists without null checks; a caller that sets a list to null still breaks those
    /// calls.
    /// </summary>
    public EmailMessage()
    {
        // The service uses the first sender as the Sender header and as the receipt address, so
        // order in this list matters.
        this.FromAddresses = [];
        this.ToAddresses = [];
        this.CcAddresses = [];
        this.BccAddresses = [];
        this.Attachments = [];
    }
}
