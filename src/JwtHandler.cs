/*
 * Checks authorization for requests through Furion's AppAuthorizeHandler. HandleAsync first lets
 * JWTEncryption.AutoRefreshToken accept or renew the current request's token and fails the context
 * when that returns false. Only then does the inherited AuthorizeHandleAsync run the further
 * checks, with PipelineAsync as the hook that gives the final yes or no. PipelineAsync reads the
 * endpoint's SecurityDefineAttribute but returns true on every path.
 */
using Furion.Authorization;
using Furion.DataEncryption;
using Furion.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using SqlSugar;

namespace Zalvirio.Analysis.Web.Core;

/// <summary>
/// JWT扩展处理程序
/// </summary>
public class JwtHandler : AppAuthorizeHandler
{
    /// <summary>
    /// 自动刷新Token
    /// </summary>
    /// <param name="context"></param>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public override async Task HandleAsync(AuthorizationHandlerContext context, DefaultHttpContext httpContext)
    {
        // 创建作用域
        Scoped.Create((sf, scope) =>
        {
            // 获取服务提供器
            var services = scope.ServiceProvider;
            var accessor = services.GetRequiredService<IHttpContextAccessor>();
            var _httpContext = accessor.HttpContext;
        });

        // 自动刷新 Token
        var auto = JWTEncryption.AutoRefreshToken(context, context.GetCurrentHttpContext());
        // A false result fails the whole authorization context, so AuthorizeHandleAsync is reached
        // only with a token that is usable.
        if (!auto)
        {
            context.Fail();
        }
        else
        {
            // 多角色授权验证
            await AuthorizeHandleAsync(context);
        }
    }

    /// <summary>
    /// 授权管道
    /// </summary>
    /// <param name="context"></param>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public override Task<bool> PipelineAsync(AuthorizationHandlerContext context, DefaultHttpContext httpContext)
    {
        // Starts true and no branch sets it false, so the returned task carries true whether or
        // not the attribute is present.
        bool isAuthorized = true;
        Scoped.Create((sf, scope) =>
        {
            // 获取服务提供器
            var services = scope.ServiceProvider;

            var sqlSugarClient = services.GetRequiredService<ISqlSugarClient>();

            // Endpoints without SecurityDefineAttribute return at once and skip the ResourceId
            // parsing.
            var securityDefine = httpContext.GetMetadata<SecurityDefineAttribute>();
            if (securityDefine == null)
            {
                isAuthorized = true;
                return;
            }

            // ResourceId is split on commas into a permission and a flag, so "report,1" gives
            // "report" and "1"; a value with no comma makes s[1] throw IndexOutOfRangeException.
            var s = securityDefine.ResourceId.Split(",");
            var permission = s[0];
            var flag = s[1];
        });
        return Task.FromResult(isAuthorized);
    }
}
