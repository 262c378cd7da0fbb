using Furion.DependencyInjection;

namespace Zalvirio.Analysis.Core.Options;

/// <summary>
/// 邮件服务配置
/// </summary>
public class SmtpOptions : IConfigurableOptions
{
}
