// Stands in for the Lanvabex account service (identity host behind TaldaTo): starts the minimal API on 127.0.0.1.
using StandIn;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") is null)
    builder.WebHost.UseUrls("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("LANVABEX_SERVER_PORT") ?? "5310"));
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64 * 1024 * 1024);
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 64 * 1024 * 1024);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var store = Store.Load(Environment.GetEnvironmentVariable("LANVABEX_SERVER_DATA"));
AuthApi.Map(app, store);
AccountApi.Map(app, store);
DictationApi.Map(app, store);
CloudApi.Map(app, store);
app.Run();
