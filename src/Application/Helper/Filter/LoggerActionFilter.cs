/*
 * Logs one information entry per controller action after the action has run. The entry holds the
 * HTTP method, path, query string, action arguments as JSON, user name and elapsed milliseconds.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;

namespace Zalvirio.Analysis.Application.Helper.Filter;

/// <summary>
/// 请求日志过滤器
/// </summary>
public class LoggerActionFilter(ILogger<LoggerActionFilter> logger) : IAsyncActionFilter
{
    /// <summary>
    /// 记录请求方法、路径和查询、参数、用户名和耗时
    /// </summary>
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var stopwatch = Stopwatch.StartNew();
        // Awaiting next before reading anything means the elapsed time covers the action and every
        // filter that runs inside this one.
        await next();
        var request = context.HttpContext.Request;
        logger.LogInformation("请求：{Method} {Path}{Query} 参数：{Arguments} 用户：{User} 耗时：{Elapsed}ms", request.Method, request.Path,
            request.QueryString, JsonConvert.SerializeObject(context.ActionArguments), context.HttpContext.User.Identity?.Name, stopwatch.ElapsedMilliseconds);
    }
}
