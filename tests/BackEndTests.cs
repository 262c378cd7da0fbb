/*
 * Runs the whole application in memory through WebApplicationFactory with a test controller added,
 * and checks it end to end over HTTP. Every response is parsed as a unified JSON body, so the
 * assertions read Succeeded, StatusCode, Data and Errors. The three tests cover CORS and the
 * cache, then results, errors and logs, then tokens, refresh and the permission attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Furion.Authorization;
using Furion.DataEncryption;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;
using ZiggyCreatures.Caching.Fusion;

namespace Zalvirio.Analysis.Web.Core.Tests;

public class Item
{
    [Required]
    public string Name { get; set; }
}

// Stands for the application layer's controllers.
[ApiController, Route("test")]
public class TestController : ControllerBase
{
    [HttpPost("item")]
    public Item Create(Item item) => item;

    [HttpGet("friendly")]
    public void Friendly() => throw new AppFriendlyException("[E100] 名称重复", "E100");

    [HttpGet("error")]
    public void Error() => throw new InvalidOperationException("boom");

    [Authorize, HttpGet("me")]
    public string Me() => User.FindFirst("Account")?.Value;

    /// <summary>
    /// SecurityDefine names the resource the permission pipeline checks: the test token passes for
    /// "user,add", but "user" ends in a 401 unified error.
    /// </summary>
    [Authorize, SecurityDefine("user,add"), HttpGet("add")]
    public string Add() => "added";

    [Authorize, SecurityDefine("user"), HttpGet("broken")]
    public string Broken() => "broken";
}

public class AppFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// AddFakeLogging adds an in-memory log collector so the tests can read what the filters
    /// logged, and AddApplicationPart makes TestController reachable.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(services => services.AddFakeLogging().AddControllers().AddApplicationPart(typeof(AppFactory).Assembly));
}

public class BackEndTests(AppFactory factory) : IClassFixture<AppFactory>
{
    /// <summary>
    /// xUnit builds a new instance for each test but shares one AppFactory, so the app, its cache
    /// and its log collector persist from test to test.
    /// </summary>
    private readonly HttpClient _client = factory.CreateClient();

    private HttpResponseMessage _response;

    private async Task<JsonElement> SendAsync(string path, string token = null, string refreshToken = null, object body = null)
    {
        var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = token == null ? null : new("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-Authorization", refreshToken);
        _response = await _client.SendAsync(request);
        return JsonDocument.Parse(await _response.Content.ReadAsStringAsync()).RootElement;
    }

    private static void AssertError(JsonElement body, string type, string message)
    {
        Assert.False(body.GetProperty("Succeeded").GetBoolean());
        Assert.Equal(type, body.GetProperty("Errors").GetProperty("type").ToString());
        Assert.Equal(message, body.GetProperty("Errors").GetProperty("message").GetString());
    }

    [Fact]
    public async Task StartsWithCorsAndCache()
    {
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/test/me");
        preflight.Headers.Add("Origin", "http://client.test");
        preflight.Headers.Add("Access-Control-Request-Method", "GET");
        var response = await _client.SendAsync(preflight);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var cache = factory.Services.GetRequiredService<IFusionCache>();
        cache.Set("answer", 42);
        Assert.Equal(42, cache.GetOrDefault<int>("answer"));
    }

    [Fact]
    public async Task ActionsAnswerUnifiedResultsAndAreLogged()
    {
        var body = await SendAsync("/test/item", body: new { Name = "甲" });
        Assert.True(body.GetProperty("Succeeded").GetBoolean());
        Assert.Equal(200, body.GetProperty("StatusCode").GetInt32());
        Assert.Equal("甲", body.GetProperty("Data").GetProperty("Name").GetString());

        // An empty body fails the required Name, which returns error type -2 with the
        // data-annotation message.
        AssertError(await SendAsync("/test/item", body: new { }), "-2", "The Name field is required.");
        AssertError(await SendAsync("/test/friendly"), "E100", "名称重复");
        // An unexpected exception gets type -3 and a fixed message, while its own message reaches
        // only the error log checked below.
        AssertError(await SendAsync("/test/error"), "-3", "系统异常，请联系管理员！");

        var logs = factory.Services.GetFakeLogCollector().GetSnapshot();
        Assert.Contains(logs, log => log.Level == LogLevel.Error && log.Exception?.Message == "boom");
        Assert.Contains(logs, log => log.Message.Contains("POST /test/item") && log.Message.Contains("甲"));
    }

    [Fact]
    public async Task AuthorizesRefreshesAndRunsThePermissionPipeline()
    {
        // Without a token, Errors is a plain string rather than an object, and the status stays
        // 401.
        Assert.Equal("您没有权限进行该操作！", (await SendAsync("/test/me")).GetProperty("Errors").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, _response.StatusCode);

        var claims = new Dictionary<string, object> { ["Account"] = "admin" };
        var token = JWTEncryption.Encrypt(claims);
        Assert.Equal("admin", (await SendAsync("/test/me", token)).GetProperty("Data").GetString());

        // An expiry of -10 minutes gives exp = now - 600 seconds, so the token is already expired
        // but still correctly signed.
        var expired = JWTEncryption.Encrypt(claims, -10);
        // The refresh token is generated from the expired token itself, so its accessToken claim
        // matches and a new access token comes back in the access-token header.
        Assert.Equal("admin", (await SendAsync("/test/me", expired, JWTEncryption.GenerateRefreshToken(expired))).GetProperty("Data").GetString());
        var renewed = _response.Headers.GetValues("access-token").Single();
        Assert.Equal("admin", (await SendAsync("/test/me", renewed)).GetProperty("Data").GetString());
        await SendAsync("/test/me", expired);
        Assert.Equal(HttpStatusCode.Unauthorized, _response.StatusCode);
        // A refresh token made for a different access token carries a non-matching accessToken
        // claim, so renewal is refused.
        await SendAsync("/test/me", expired, JWTEncryption.GenerateRefreshToken(token));
        Assert.Equal(HttpStatusCode.Unauthorized, _response.StatusCode);

        Assert.Equal("added", (await SendAsync("/test/add", token)).GetProperty("Data").GetString());
        AssertError(await SendAsync("/test/broken", token), "401", "Unauthorized！");
        Assert.Equal(HttpStatusCode.Unauthorized, _response.StatusCode);
    }
}
