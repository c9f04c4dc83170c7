namespace MileZo.WebApp.MailKits;
/// <summary>
/// 邮箱服务配置
/// </summary>
public class EmailSetting
{
    /// <summary>
    /// SMTP 服务器
    /// </summary>
    public string SmtpServer { get; set; }

    /// <summary>
    /// SMTP 端口
    /// </summary>

    public int SmtpPort { get; set; }

    /// <summary>
    /// SMTP 用户名
    /// </summary>
    public string SmtpUsername { get; set; }

    /// <summary>
    /// SMTP 密码
    /// </summary>
    public string SmtpPassword { get; set; }
}
