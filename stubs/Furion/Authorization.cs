// Stand-in for Furion's authorization handler base, its HttpContext helpers and the resource attribute.
using Furion.FriendlyException;
using Furion.UnifyResult;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Furion.Authorization;

public class SecurityDefineAttribute(string resourceId) : Attribute
{
    public string ResourceId => resourceId;
}

public abstract class AppAuthorizeHandler : IAuthorizationHandler
{
    public async Task HandleAsync(AuthorizationHandlerContext context)
    {
        var httpContext = context.GetCurrentHttpContext();
        try
        {
            await HandleAsync(context, httpContext);
        }
        catch (Exception)
        {
            context.Fail();
            httpContext.Items[UnifyContext.AuthorizeExceptionKey] = new ExceptionMetadata { StatusCode = StatusCodes.Status401Unauthorized };
        }
    }

    public abstract Task HandleAsync(AuthorizationHandlerContext context, DefaultHttpContext httpContext);

    public abstract Task<bool> PipelineAsync(AuthorizationHandlerContext context, DefaultHttpContext httpContext);

    protected async Task AuthorizeHandleAsync(AuthorizationHandlerContext context)
    {
        if (!await PipelineAsync(context, context.GetCurrentHttpContext()))
        {
            context.Fail();
            return;
        }
        foreach (var requirement in context.PendingRequirements.ToList())
        {
            context.Succeed(requirement);
        }
    }
}

public static class AuthorizationExtensions
{
    public static DefaultHttpContext GetCurrentHttpContext(this AuthorizationHandlerContext context) => context.Resource as DefaultHttpContext;

    public static T GetMetadata<T>(this HttpContext httpContext) where T : class => httpContext.GetEndpoint()?.Metadata.GetMetadata<T>();
}
