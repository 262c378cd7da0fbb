// Stand-in for Furion's App, Scoped, markers and service registrations: only what the project calls.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Furion.DataEncryption;
using Furion.DependencyInjection;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Furion
{
    public class SuppressSnifferAttribute : Attribute;

    public static class App
    {
        public static IConfiguration Configuration { get; internal set; }

        public static IServiceProvider RootServices { get; internal set; }

        internal static HttpContext HttpContext => RootServices?.GetService<IHttpContextAccessor>()?.HttpContext;

        public static ClaimsPrincipal User => HttpContext?.User;

        public static T GetOptions<T>() where T : class => RootServices.GetService<IOptions<T>>()?.Value;
    }
}

namespace Furion.DependencyInjection
{
    public abstract class AppStartup;

    public interface IConfigurableOptions;

    public interface ITransient;

    public static class Scoped
    {
        public static void Create(Action<IServiceScopeFactory, IServiceScope> handler)
        {
            var factory = App.RootServices.GetRequiredService<IServiceScopeFactory>();
            using var scope = factory.CreateScope();
            handler(factory, scope);
        }
    }

    public static class InjectExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static WebApplicationBuilder Inject(this WebApplicationBuilder builder)
        {
            App.Configuration = builder.Configuration;
            // Only ITransient types of the calling assembly are registered here, each under every
            // other interface it implements; Furion also scans the project's other assemblies and
            // registers IScoped and ISingleton services.
            foreach (var type in Assembly.GetCallingAssembly().GetTypes().Where(t => !t.IsAbstract && t.IsAssignableTo(typeof(ITransient))))
            {
                foreach (var service in type.GetInterfaces().Where(i => i != typeof(ITransient)))
                {
                    builder.Services.AddTransient(service, type);
                }
            }
            return builder;
        }

        public static IApplicationBuilder UseInject(this IApplicationBuilder app)
        {
            App.RootServices = app.ApplicationServices;
            return app;
        }

        public static IServiceCollection AddConfigurableOptions<T>(this IServiceCollection services) where T : class, IConfigurableOptions
        {
            services.AddOptions<T>().BindConfiguration(typeof(T).Name.EndsWith("Options") ? typeof(T).Name[..^7] : typeof(T).Name);
            return services;
        }

        /// <summary>
        /// The policy here is fixed to any origin, header and method, whereas Furion's
        /// AddCorsAccessor reads it from the CorsAccessorSettings configuration.
        /// </summary>
        public static IServiceCollection AddCorsAccessor(this IServiceCollection services) =>
            services.AddCors(options => options.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

        public static IApplicationBuilder UseCorsAccessor(this IApplicationBuilder app) => app.UseCors();

        public static IServiceCollection AddJwt<THandler>(this IServiceCollection services) where THandler : class, IAuthorizationHandler
        {
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options => options.TokenValidationParameters = JWTEncryption.ValidationParameters());
            return services.AddAuthorization().AddSingleton<IAuthorizationHandler, THandler>();
        }
    }
}
