using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
namespace MileZo.WebApp.MailKits;
/// <summary>
/// 邮箱服务 注册
/// </summary>
public static class EmailServiceCollectionExtensions
{
    /// <summary>
    /// 注册 <see cref="IEmailService"/>.
    /// </summary>
    /// <param name="services">依赖集合</param>
    /// <param name="configuration">配置对象</param>
    /// <param name="configSectionName">配置文件中的配置小节(section)名称</param>
    /// <returns>该集合</returns>
    public static IServiceCollection AddMailKit(this IServiceCollection services, IConfiguration configuration, string configSectionName = "EmailSetting")
    {
        // The section is bound each time the options are built, so configuration under another
        // section name is picked up only through configSectionName.
        services.Configure<EmailSetting>(x => configuration.GetSection(configSectionName).Bind(x));
        // The service is scoped; each send still opens its own SMTP connection, so the lifetime
        // doesn't keep connections open.
        services.AddScoped<IEmailService, EmailService>();
        return services;
    }
}
