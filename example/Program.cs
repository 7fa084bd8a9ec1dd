/*
 * Builds a web host whose services come from DemoModule, initializes that application, then maps
 * and serves controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Cloud.Demo;

var builder = WebApplication.CreateBuilder(args);
var application = await builder.Services.AddApplicationAsync<DemoModule>();
var app = builder.Build();
await application.InitializeAsync(app.Services);
app.MapControllers();
await app.RunAsync();
