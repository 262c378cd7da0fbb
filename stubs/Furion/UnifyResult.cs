// Stand-in for Furion's unified results: the provider contract, its MVC filter and status-code middleware.
using Furion.DataValidation;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Furion.UnifyResult;

public interface IUnifyResultProvider
{
    IActionResult OnException(ExceptionContext context, ExceptionMetadata metadata);

    IActionResult OnSucceeded(ActionExecutedContext context, object data);

    IActionResult OnValidateFailed(ActionExecutingContext context, ValidationMetadata metadata);

    Task OnResponseStatusCodes(HttpContext context, int statusCode, UnifyResultSettingsOptions unifyResultSettings = default);

    IActionResult OnAuthorizeException(DefaultHttpContext context, ExceptionMetadata metadata);
}

public class UnifyModelAttribute(Type modelType) : Attribute
{
    public Type ModelType => modelType;
}

public class RESTfulResult<T>
{
    public int? StatusCode { get; set; }

    public T Data { get; set; }

    public bool Succeeded { get; set; }

    public object Errors { get; set; }

    public object Extras { get; set; }

    public long Timestamp { get; set; }
}

public class UnifyResultSettingsOptions;

public static class UnifyContext
{
    internal const string ExtrasKey = "UnifyResult:Extras", AuthorizeExceptionKey = "UnifyResult:AuthorizeException";

    public static object Take() => App.HttpContext?.Items[ExtrasKey];

    public static void SetResponseStatusCodes(HttpContext context, int statusCode, UnifyResultSettingsOptions settings) =>
        context.Response.StatusCode = statusCode;

    public static IMvcBuilder AddInjectWithUnifyResult<T>(this IMvcBuilder builder) where T : class, IUnifyResultProvider
    {
        builder.Services.AddTransient<IUnifyResultProvider, T>();
        return builder.ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true)
            .AddMvcOptions(options => options.Filters.Add<UnifyResultFilter>());
    }

    public static IApplicationBuilder UseUnifyResultStatusCodes(this IApplicationBuilder app) => app.Use(async (context, next) =>
    {
        await next();
        if (context.Response.HasStarted || context.Response.StatusCode is not (StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden))
        {
            return;
        }
        var provider = context.RequestServices.GetRequiredService<IUnifyResultProvider>();
        if (context.Items[AuthorizeExceptionKey] is ExceptionMetadata metadata)
        {
            context.Response.StatusCode = metadata.StatusCode;
            await provider.OnAuthorizeException((DefaultHttpContext)context, metadata).ExecuteResultAsync(new ActionContext { HttpContext = context });
        }
        else
        {
            await provider.OnResponseStatusCodes(context, context.Response.StatusCode);
        }
    });
}

internal class UnifyResultFilter(IUnifyResultProvider provider) : IAsyncActionFilter, IExceptionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (!context.ModelState.IsValid)
        {
            var errors = context.ModelState.Where(e => e.Value.Errors.Count > 0)
                .ToDictionary(e => e.Key, e => e.Value.Errors.Select(error => error.ErrorMessage).ToArray());
            context.Result = provider.OnValidateFailed(context, new ValidationMetadata { FirstErrorMessage = errors.First().Value[0], ValidationResult = errors });
            return;
        }
        var executed = await next();
        // OnSucceeded always gets null for data in this stub, whereas Furion passes the value
        // taken from the action's result.
        if (executed.Exception == null && provider.OnSucceeded(executed, null) is { } result)
        {
            executed.Result = result;
        }
    }

    public void OnException(ExceptionContext context)
    {
        var friendly = context.Exception as AppFriendlyException;
        context.Result = provider.OnException(context, new ExceptionMetadata
        {
            StatusCode = friendly == null ? StatusCodes.Status500InternalServerError : StatusCodes.Status400BadRequest,
            ErrorCode = friendly?.ErrorCode,
            Errors = context.Exception.Message
        });
        context.ExceptionHandled = true;
    }
}
