/*
 * Sets up services and the request pipeline. ConfigureServices registers SMTP options, JWT
 * authorization through JwtHandler, CORS, a per-scope SqlSugar client, SignalR and FusionCache,
 * whose defaults change with whether a Redis connection string is configured. It also adds
 * controllers with a request-logging filter, Newtonsoft JSON settings and unified results through
 * RESTfulResultProvider. Configure builds the middleware chain in a fixed order and, once the host
 * has started, loads database table metadata in the background.
 */
using Zalvirio.Analysis.Application.Helper.Filter;
using Zalvirio.Analysis.Web.Core.Provider;
using Furion.DependencyInjection;
using Furion;
using Mapster;
using SqlSugar;
using System.Text.Json;
using Furion.UnifyResult;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Zalvirio.Analysis.Core.Options;
using ZiggyCreatures.Caching.Fusion;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using ZiggyCreatures.Caching.Fusion.Backplane.StackExchangeRedis;
using ZiggyCreatures.Caching.Fusion.Serialization.NewtonsoftJson;

namespace Zalvirio.Analysis.Web.Core;

public class Startup : AppStartup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddConfigurableOptions<SmtpOptions>();
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddJwt<JwtHandler>();
        services.AddCorsAccessor();
        // Scoped lifetime gives each request, or each Scoped.Create scope, its own client for the
        // "Zalvirio_BaseData" connection; OnStartup resolves it the same way.
        services.AddScoped<ISqlSugarClient>(s =>
        {
            return SqlsugarSetup.AddSqlsugarSetup(App.Configuration, new string[] { "Zalvirio_BaseData" });
        });

        // Reference tracking lets objects shared or cyclic within a graph map once instead of
        // being recursed into again.
        TypeAdapterConfig.GlobalSettings.Default.PreserveReference(true);
        services.AddSignalR();

        // Synchronous body reads are allowed on both Kestrel and IIS, which otherwise throw
        // InvalidOperationException for synchronous I/O.
        services.Configure<KestrelServerOptions>(options => { options.AllowSynchronousIO = true; });

        services.Configure<IISServerOptions>(options => { options.AllowSynchronousIO = true; });

        var builder = services.AddFusionCache()
            .WithSerializer(new FusionCacheNewtonsoftJsonSerializer());
        // A missing Redis:ConnectionString switches FusionCache to a memory-only setup below.
        var connectionString = App.Configuration.GetValue<string?>("Redis:ConnectionString");
        // Fail-safe lets an expired value be reused for up to 3 days when its factory fails, with
        // refresh retried after an 8-hour throttle; jitter adds up to 5 minutes so entries do not
        // all expire at once.
        var fusionCacheEntryOptions = new FusionCacheEntryOptions()
        {
            /// <summary>
            /// 软超时设置为5分钟，如果工厂函数在此时间之后没有完成，则认为它“过期”，并返回旧的、可回退值（如果有）。，因此只使用非常短的超时（亚毫秒）是没有用的。在对响应时间有严格要求时，需要设置软超时。
            /// </summary>
            // Factory 超时
            FactorySoftTimeout = TimeSpan.FromMinutes(5),

            // FACTORY 超时
            FactoryHardTimeout = TimeSpan.FromMinutes(6),

            // 分布式缓存超时时间
            DistributedCacheSoftTimeout = TimeSpan.FromMinutes(5),

            // 分布式化FACTORY 超时
            DistributedCacheHardTimeout = TimeSpan.FromMinutes(6),
            // 默认缓存十分钟
            Duration = TimeSpan.FromMinutes(10),
            // 在 5 分钟内随机抖动
            JitterMaxDuration = TimeSpan.FromMinutes(5),
            // 分布缓存时间
            DistributedCacheDuration = TimeSpan.FromDays(60),
            // 启用故障保护
            IsFailSafeEnabled = true,
            // 三天的最大陈旧持续时间
            FailSafeMaxDuration = TimeSpan.FromDays(3),
            // 故障保护节流持续时间
            FailSafeThrottleDuration = TimeSpan.FromHours(8)
        };
        if (connectionString == null)
        {
            // Without Redis, entries stay 8 hours in memory instead of 10 minutes; the shared
            // options object is changed before it is registered, so only this branch sees the
            // change.
            fusionCacheEntryOptions.Duration = TimeSpan.FromHours(8);
            builder.WithDefaultEntryOptions(fusionCacheEntryOptions);
        }
        else
        {
            // With Redis, entries are also kept 60 days in the distributed cache, and the
            // backplane spreads changes to the memory caches of other instances.
            builder.WithDefaultEntryOptions(fusionCacheEntryOptions)
                .WithDistributedCache(new RedisCache(new RedisCacheOptions()
                {
                    Configuration = connectionString
                })).WithBackplane(new RedisBackplane(new RedisBackplaneOptions()
                {
                    Configuration = connectionString
                }));
        }
        services.AddControllers(c =>
        {
            //添加请求日志过滤器
            c.Filters.Add(typeof(LoggerActionFilter));
        }).AddNewtonsoftJson(options =>
        {
            // Dates serialize as year-month-day only, so any time of day is dropped from
            // responses.
            options.SerializerSettings.DateFormatString = "yyyy-MM-dd";
            options.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
            // The default contract resolver keeps property names as declared, matching the null
            // naming policy for System.Text.Json below.
            options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();
        }).AddJsonOptions(options =>
        {
            options.JsonSerializerOptions.PropertyNamingPolicy = null;
        }).AddInjectWithUnifyResult<RESTfulResultProvider>();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime appLifetime)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        app.Use(next => async context =>
        {
            // Buffering makes the request body seekable, so later components can read it more than
            // once; it must run before anything reads the body.
            context.Request.EnableBuffering();

            // 将控制权传递给下一个中间件 
            await next.Invoke(context);
        });
        // Routing must come before CORS, authentication and authorization so that they see
        // endpoint metadata such as the SecurityDefineAttribute read in JwtHandler.
        app.UseUnifyResultStatusCodes();
        app.UseHttpsRedirection();
        app.UseRouting();
        app.UseCorsAccessor();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseInject();
        app.UseEndpoints(endpoints => { endpoints.MapControllers(); });
        // ApplicationStarted fires once the host has fully started, so the metadata load does not
        // delay startup.
        appLifetime.ApplicationStarted.Register(OnStartup);
    }

    /// <summary>
    /// 应用启动时执行
    /// </summary>
    private void OnStartup()
    {
        //#加载数据库结构到缓存中
        Task.Run(() =>
        {
            // Runs on a thread-pool task with its own DI scope because no request scope exists
            // there; a missing client or connection simply skips the load.
            Scoped.Create((factory, scope) =>
            {
                var sqlSugarClient = scope.ServiceProvider.GetService<ISqlSugarClient>();
                var db = sqlSugarClient?.AsTenant()?.GetConnection("Zalvirio_BaseData");
                if (db is not null)
                {
                    // Passing true lets SqlSugar cache the table list for later calls.
                    db.DbMaintenance.GetTableInfoList(true);
                }
            });
        }); //改为异步方式处理
    }
}
