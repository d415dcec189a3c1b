/*
 * Starts the web API. It configures log4net, creates the database on first start with a seeded
 * admin user, and registers JWT bearer authentication, AutoMapper and the services. It then maps
 * controllers and a /ws web socket endpoint, starts the KVM protocol, registers the socket events,
 * discovers extenders, sends BackendReady and finally serves requests. The singleton web socket
 * service links the /ws endpoint to the startup steps.
 */
using System.IO;
using System.Reflection;
using API.Helpers;
using API.Interfaces;
using API.Interfaces.RoleBased;
using API.Services;
using API.Services.Payload;
using Database;
using Database.Model;
using Database.Repositories;
using KVM.Protocol;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
string contentRoot = builder.Environment.ContentRootPath;
XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), new FileInfo(Path.Combine(contentRoot, "log4net.config")));

// Set before the first context is created, so every context opens the same file under the content
// root.
SwitchingManagerContext.DatabasePath = Path.Combine(contentRoot, builder.Configuration["Database:Path"]);
using (var context = new SwitchingManagerContext())
{
    // EnsureCreated is true only when it has just created the database, so the admin is seeded
    // once. A missing Admin:Password gives a null password, because HashPassword keeps null.
    if (context.Database.EnsureCreated())
    {
        context.Users.Add(new User { Username = "admin", Password = UserService.HashPassword(builder.Configuration["Admin:Password"]), Role = RoleType.UniversalAdmin.ToString() });
        context.SaveChanges();
    }
}

builder.Services.AddControllers();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // Issuer and audience are not checked; the key is the one UserService signs with, so its
    // tokens validate here.
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        IssuerSigningKey = UserService.SigningKey(builder.Configuration)
    };
});
builder.Services.AddAutoMapper(typeof(MappingProfile));
// A singleton, so the /ws handler and the startup calls share one instance; every other service is
// created per request.
builder.Services.AddSingleton<IWebSocketService, WebSocketService>();
builder.Services.AddScoped<IRoleBasedService, RoleBasedService>();
builder.Services.AddScoped<IExtenderDataService, ExtenderDataService>();
builder.Services.AddScoped<IExtenderService, ExtenderService>();
builder.Services.AddScoped<IScenarioService, ScenarioService>();
builder.Services.AddScoped<ISetRequestService, SetRequestService>();
builder.Services.AddScoped<IGetRequestService, GetRequestService>();
builder.Services.AddScoped<IResponseService, ResponseService>();
builder.Services.AddScoped<IInformRequestService, InformRequestService>();
builder.Services.AddScoped<IUserService, UserService>();
builder.Services.AddScoped<ISwitchingService, SwitchingService>();
builder.Services.AddScoped<IGlobalSettingsService, GlobalSettingsService>();
builder.Services.AddScoped<IImportExportService, ImportExportService>();
builder.Services.AddScoped<ILicenseService, LicenseService>();
builder.Services.AddScoped<IUpdateService, UpdateService>();

var app = builder.Build();
app.UseWebSockets();
// Authentication runs before authorization, so the user's claims exist when access is checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

var webSocketService = app.Services.GetRequiredService<IWebSocketService>();
app.Map("/ws", async (HttpContext httpContext) =>
{
    // A plain HTTP request to /ws gets 400 and no socket.
    if (!httpContext.WebSockets.IsWebSocketRequest)
    {
        httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    await webSocketService.AddClient(await httpContext.WebSockets.AcceptWebSocketAsync());
});

// Order: start the protocol with its extenders and settings files, register the socket events,
// discover extenders, then inform clients.
KvmProtocol.Start(Path.Combine(contentRoot, app.Configuration["KVM:ExtendersFile"]), Path.Combine(contentRoot, app.Configuration["KVM:SettingsFile"]));
await webSocketService.RegisterEvents();
KvmProtocol.DiscoverExtenders();
await webSocketService.InformClients(new BackendReady());

app.Run();

public partial class Program
{
}
