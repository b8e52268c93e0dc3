/*
 * Builds and runs the web server. It registers the SQLite context, the scoped repositories and the
 * singleton PLC, alarm and logging services, then sets up static files, cookie authentication,
 * controllers and two SignalR hubs. After the database is initialized, InitializeServicesAsync
 * forwards PLC and alarm events to the hubs, starts monitoring and file logging, connects the
 * enabled PLCs and starts a daily cleanup timer. The steps run in this order: services are
 * registered before Build, and the database is initialized before the services read connections
 * from it.
 */
using CyneFen.Core.Interfaces;
using CyneFen.Core.Services;
using CyneFen.Infrastructure.Data;
using CyneFen.Infrastructure.Repositories;
using CyneFen.Infrastructure.Services;
using CyneFen.Infrastructure.TwinCAT;
using CyneFen.Shared.DTOs;
using CyneFen.Web.Hubs;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;

namespace CyneFen.Web;

/// <summary>
/// The web server. The desktop host calls ConfigureServices, ConfigureApp and
/// InitializeServicesAsync itself; Main runs the same sequence on its own.
/// </summary>
public class Program
{
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        ConfigureServices(builder);

        var app = builder.Build();
        ConfigureApp(app);

        // The context is scoped, so a scope is created for this one-off initialization and
        // disposed right after it.
        using (var scope = app.Services.CreateScope())
        {
            await DbInitializer.InitializeAsync(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
        }

        // Runs before RunAsync, so the PLCs connect before the server starts accepting requests.
        await InitializeServicesAsync(app);
        await app.RunAsync();
    }

    public static void ConfigureServices(WebApplicationBuilder builder)
    {
        var services = builder.Services;

        services.AddControllers();
        services.AddSignalR();
        services.AddHttpClient();

        // Without a configured connection string, the database file sits next to the executable
        // rather than in the working directory.
        var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
            ?? $"Data Source={Path.Combine(AppContext.BaseDirectory, "cynefen.db")}";
        services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(connectionString));

        // Repositories share the scoped DbContext of a request; singletons that need one create a
        // scope, as InitializeServicesAsync does.
        services.AddScoped<IPlcConnectionRepository, PlcConnectionRepository>();
        services.AddScoped<IPlcVariableRepository, PlcVariableRepository>();
        services.AddScoped<IAlarmRuleRepository, AlarmRuleRepository>();
        services.AddScoped<IAlarmLogRepository, AlarmLogRepository>();
        services.AddScoped<IVariableLogRepository, VariableLogRepository>();
        services.AddScoped<ISystemLogRepository, SystemLogRepository>();

        // These services subscribe to the PLC service's events and outlive any request scope.
        services.AddSingleton<IPlcService, PlcService>();
        services.AddSingleton<IAlarmService, AlarmService>();
        services.AddSingleton<ILogService, LogService>();
        services.AddSingleton<IFileLoggingService, FileLoggingService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IAlarmConditionEngine, AlarmConditionEngine>();
        services.AddSingleton<IPlcHubService, PlcHubService>();
        services.AddSingleton<IPublicPlcHubService, PublicPlcHubService>();

        // The API answers 401 and 403 itself; there is no login page to redirect to.
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.Events.OnRedirectToLogin = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                };
            });
        services.AddAuthorization();
    }

    public static void ConfigureApp(WebApplication app)
    {
        // Static files come from the executable's folder, while releases use the content root.
        // UseDefaultFiles only rewrites "/" to an index file, so it must come before
        // UseStaticFiles.
        var webRoot = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = webRoot });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = webRoot });

        // Releases uploaded through UpdateController, with latest.json, for the update check.
        var releasesPath = Path.Combine(app.Environment.ContentRootPath, "releases");
        // PhysicalFileProvider throws if its root folder is missing, so the folder is created
        // first; this does nothing when the folder already exists.
        Directory.CreateDirectory(releasesPath);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(releasesPath),
            RequestPath = "/releases"
        });

        // Authentication must run before authorization so that the cookie's user is known when
        // policies are checked.
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapControllers();
        app.MapHub<PlcHub>("/hubs/plc");
        app.MapHub<PublicPlcHub>("/hubs/public");
    }

    /// <summary>
    /// Hands the PLC and alarm events on to the hubs, starts logging, alarm monitoring and the
    /// file loggers, connects the enabled PLCs and schedules the daily log cleanup.
    /// </summary>
    public static async Task InitializeServicesAsync(WebApplication app)
    {
        var services = app.Services;
        var plcService = services.GetRequiredService<IPlcService>();
        var alarmService = services.GetRequiredService<IAlarmService>();
        var hubService = services.GetRequiredService<IPlcHubService>();
        var publicHubService = services.GetRequiredService<IPublicPlcHubService>();
        // LogService logs values from its construction on.
        var logService = services.GetRequiredService<ILogService>();

        // The handlers are attached before any PLC connects, so the first values reach the hubs.
        // The sends are discarded rather than awaited, so whoever raises the event does not wait
        // for clients.
        plcService.VariableValueChanged += (_, e) =>
        {
            _ = hubService.SendVariableValueAsync(e.PlcId, new VariableValueDto
            {
                VariableId = e.VariableId,
                SymbolPath = e.SymbolPath,
                Value = e.Value,
                Timestamp = e.Timestamp,
                IsValid = true
            });
            // The public hub gets the timestamp as an ISO 8601 round-trip string from "O".
            _ = publicHubService.SendVariableValueAsync(e.VariableId, e.Value, e.Timestamp.ToString("O"));
        };
        plcService.ConnectionStateChanged += (_, e) => _ = hubService.SendPlcStateAsync(e.PlcId, e.State, e.ErrorMessage);
        alarmService.AlarmTriggered += (_, e) => _ = hubService.SendAlarmAsync(e.Alarm);
        alarmService.AlarmCleared += (_, alarmLogId) => _ = hubService.SendAlarmClearedAsync(alarmLogId);

        await alarmService.StartMonitoringAsync();
        await services.GetRequiredService<IFileLoggingService>().StartAsync();

        // The repository is scoped, so it is used inside a scope that ends once the connections
        // are set up.
        using (var scope = services.CreateScope())
        {
            var connections = await scope.ServiceProvider.GetRequiredService<IPlcConnectionRepository>().GetAllWithVariablesAsync();
            foreach (var connection in connections.Where(c => c.IsEnabled))
            {
                // A connection that fails is skipped, with no retry here; variables are subscribed
                // only for a PLC that connected and has some.
                if (await plcService.ConnectAsync(connection) && connection.Variables.Any())
                {
                    plcService.SubscribeVariables(connection.Id, connection.Variables);
                }
            }
        }

        // 자동 로그 정리: at start, then once a day, keeping 30 days.
        var cleanupTimer = new Timer(_ => _ = logService.CleanupOldLogsAsync(30), null, TimeSpan.Zero, TimeSpan.FromDays(1));
        // Registering Dispose keeps a reference to the timer, so it is not collected while the app
        // runs, and it stops the timer at shutdown; TimeSpan.Zero made the first cleanup run at
        // once.
        app.Lifetime.ApplicationStopping.Register(cleanupTimer.Dispose);
    }
}
