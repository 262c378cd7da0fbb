/*
 * Writes an error-level log entry for an exception that reaches an MVC exception filter. The entry
 * carries the exception, the request method and path, and the name of the user passed in. The
 * class is marked ITransient so it can be registered as a service.
 */
using System.Security.Claims;
using Furion.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalvirio.Analysis.Application.Helper.LoggerHelper;

/// <summary>
/// 日志帮助
/// </summary>
public interface ILoggerHelper
{
    /// <summary>
    /// 写入系统异常日志
    /// </summary>
    void SaveErrorLogger(ExceptionContext context, ClaimsPrincipal user);
}

/// <summary>
/// 日志帮助，经 ILogger 写入
/// </summary>
public class LoggerHelper(ILogger<LoggerHelper> logger) : ILoggerHelper, ITransient
{
    /// <summary>
    /// 写入系统异常日志：请求方法、路径、用户名和异常
    /// </summary>
    public void SaveErrorLogger(ExceptionContext context, ClaimsPrincipal user)
    {
        var request = context.HttpContext.Request;
        // A null user or identity is logged as a null name instead of throwing.
        logger.LogError(context.Exception, "系统异常：{Method} {Path} 用户：{User}", request.Method, request.Path, user?.Identity?.Name);
    }
}
