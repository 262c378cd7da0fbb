/*
 * Builds the web host with Inject, lets Startup register services and then configure the built
 * app, and runs it.
 */
using Furion.DependencyInjection;
using Zalvirio.Analysis.Web.Core;

var builder = WebApplication.CreateBuilder(args).Inject();
var startup = new Startup();
startup.ConfigureServices(builder.Services);
var app = builder.Build();
startup.Configure(app, app.Environment, app.Lifetime);
app.Run();
