/*
 * Wraps every API response in a RESTfulResult envelope for Furion's unified-result system.
 * Success, validation failures, exceptions, authorization failures and bare 401/403 status codes
 * each get their own handler. Each handler fills StatusCode, Succeeded, Data, Errors, Extras and a
 * Unix-seconds Timestamp in the same way. Exceptions without an error code are hidden behind a
 * generic message and are logged, while coded ones pass their own message through to the client.
 */
using Zalvirio.Analysis.Application.Helper.LoggerHelper;
using Furion.FriendlyException;
using Furion.UnifyResult;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Threading.Tasks;
using Furion;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Furion.DataValidation;
using Furion.Authorization;

namespace Zalvirio.Analysis.Web.Core.Provider;

/// <summary>
/// 规范化处理服务
/// </summary>
[SuppressSniffer, UnifyModel(typeof(RESTfulResult<>))]
public class RESTfulResultProvider : IUnifyResultProvider
{
    /// <summary>
    /// Used only in OnException, for exceptions that carry no error code.
    /// </summary>
    private readonly ILoggerHelper _loggerHelper;

    public RESTfulResultProvider(ILoggerHelper logger)
    {
        _loggerHelper = logger;
    }

    /// <summary>
    /// 异常返回处理
    /// </summary>
    /// <param name="context"></param>
    /// <param name="metadata"></param>
    /// <returns></returns>
    public IActionResult OnException(ExceptionContext context, ExceptionMetadata metadata)
    {
        object errors = metadata.Errors;
        string errcode = metadata.ErrorCode?.ToString();
        // A null code marks an unplanned exception, so the client gets the fixed type "-3" and a
        // generic message instead of the raw error, and the exception is logged with the current
        // user.
        if (errcode != null)
        {
            // The message may embed the code in brackets, and Replace strips every "[code]", so
            // with code 1001 the text "[1001] Name required" becomes "Name required".
            errors = errors.ToString().Replace("[" + errcode + "]", "").Trim();
        }
        else
        {
            errcode = "-3";
            errors = "系统异常，请联系管理员！";

            //系统级别的异常，写入日志
            _loggerHelper.SaveErrorLogger(context, App.User);
        }

        // StatusCode keeps the HTTP status from metadata, while Errors.type carries the error code
        // as a string; UnifyContext.Take() attaches any extras gathered during the request.
        return new JsonResult(new RESTfulResult<object>
        {
            StatusCode = metadata.StatusCode,
            Succeeded = false,
            Data = default
            , Errors = new { type = errcode, message = errors }, Extras = UnifyContext.Take(),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }

    /// <summary>
    /// 授权失败时（401 or 403）的返回值
    /// </summary>
    /// <param name="context"></param>
    /// <param name="metadata"></param>
    /// <returns></returns>
    public IActionResult OnAuthorizeException(DefaultHttpContext context, ExceptionMetadata metadata)
    {
        object errors = metadata.Errors;
        string errcode = metadata.ErrorCode?.ToString();
        // The same bracket stripping as in OnException; without a code, type falls back to "401"
        // even when metadata reports 403.
        if (errcode != null)
        {
            errors = errors.ToString().Replace("[" + errcode + "]", "").Trim();
        }
        else
        {
            errcode = "401";
            errors = "Unauthorized！";
        }

        return new JsonResult(new RESTfulResult<object>
        {
            StatusCode = metadata.StatusCode,
            Succeeded = false,
            Data = default,
            Errors = new { type = errcode, message = errors },
            Extras = UnifyContext.Take(),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }

    /// <summary>
    /// 处理状态码返回值
    /// </summary>
    /// <param name="context"></param>
    /// <param name="statusCode"></param>
    /// <param name="unifyResultSettings"></param>
    /// <returns></returns>
    public async Task OnResponseStatusCodes(HttpContext context, int statusCode,
        UnifyResultSettingsOptions unifyResultSettings = default)
    {
        // 设置响应状态码
        UnifyContext.SetResponseStatusCodes(context, statusCode, unifyResultSettings);

        // 处理空状态码和未授权或禁止访问的响应
        switch (statusCode)
        {
            // Only 401 and 403 get a body written here; any other status passes through after
            // SetResponseStatusCodes.
            case StatusCodes.Status401Unauthorized:
                // If no JsonOptions are configured, the ?. gives null and WriteAsJsonAsync uses
                // its default serializer settings.
                await context.Response.WriteAsJsonAsync(new RESTfulResult<object>
                {
                    StatusCode = StatusCodes.Status401Unauthorized,
                    Succeeded = false,
                    Data = default,
                    Errors = "您没有权限进行该操作！",
                    Extras = UnifyContext.Take(),
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                }, App.GetOptions<JsonOptions>()?.JsonSerializerOptions);
                break;
            case StatusCodes.Status403Forbidden:
                await context.Response.WriteAsJsonAsync(new RESTfulResult<object>
                {
                    StatusCode = StatusCodes.Status403Forbidden,
                    Succeeded = false,
                    Data = default,
                    Errors = "403 Forbidden",
                    Extras = UnifyContext.Take(),
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                }, App.GetOptions<JsonOptions>()?.JsonSerializerOptions);
                break;
            default: break;
        }
    }

    /// <summary>
    /// Only ContentResult, ObjectResult and EmptyResult are wrapped; any other result type makes
    /// this return null instead of an envelope.
    /// </summary>
    public IActionResult OnSucceeded(ActionExecutedContext context, object data)
    {
        // 处理字符串
        if (context.Result is ContentResult content)
        {
            data = content.Content;
        }
        else if (context.Result is ObjectResult objectResult)
            // 解决MVC控制器返回 Json(null) 问题
        {
            // Using Value puts the payload once under Data, and a null value still yields a
            // wrapped response with Data = null.
            data = objectResult.Value;
        }
        else if (context.Result is EmptyResult)
        {
            data = default;
        }
        else
        {
            return null;
        }

        // EmptyResult is reported as 204 inside the envelope; every other wrapped result reports
        // 200.
        return new JsonResult(new RESTfulResult<object>
        {
            StatusCode = context.Result is EmptyResult ? StatusCodes.Status204NoContent : StatusCodes.Status200OK,
            Succeeded = true,
            Data = data,
            Errors = default,
            Extras = UnifyContext.Take(),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }

    /// <summary>
    /// 验证失败返回值
    /// </summary>
    /// <param name="context"></param>
    /// <param name="metadata"></param>
    /// <returns></returns>
    public IActionResult OnValidateFailed(ActionExecutingContext context, ValidationMetadata metadata)
    {
        // Validation errors use type -2 as a number, unlike the string types above, and carry the
        // full ValidationResult next to the first message.
        return new JsonResult(new RESTfulResult<object>
        {
            StatusCode = StatusCodes.Status400BadRequest,
            Succeeded = false,
            Data = default,
            Errors = new { type = -2, message = metadata.FirstErrorMessage, validation = metadata.ValidationResult },
            Extras = UnifyContext.Take(),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }
}
