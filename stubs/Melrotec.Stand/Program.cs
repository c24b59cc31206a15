// Stand-in for the servers the launcher talks to, all on this machine: one HTTPS listener on 127.0.0.1:443
// that routes by Host (auth.launcher.example — the Drasl sign-in server; pack-store.example — the pack store;
// logs.example — the log receiver; launcher-site.example — the news site; mc-files.example — the game's file
// distribution; launcher-downloads.example — the launcher's self-update feed) and the game server's Server
// List Ping on 127.0.0.1:25565.
// Arguments: --stubs <repo>/stubs, --cert/--key <PEM files>, --work <folder for received logs, pack objects
// and the self-update feed, launcher-feed/>.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Melrotec.Stand;

var builder = WebApplication.CreateBuilder(args);
var stubs = Path.GetFullPath(builder.Configuration["stubs"] ?? Path.Combine(Directory.GetCurrentDirectory(), "stubs"));
var work = Path.GetFullPath(builder.Configuration["work"] ?? Path.Combine(Path.GetTempPath(), "melrotec-stand"));
var cert = X509Certificate2.CreateFromPemFile(
    builder.Configuration["cert"] ?? throw new ArgumentException("--cert <pem> не задан"),
    builder.Configuration["key"] ?? throw new ArgumentException("--key <pem> не задан"));

builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));

var data = Path.Combine(stubs, "data");
var accounts = Accounts.Load(data);
var tokens = new Tokens();
builder.Services.AddSingleton(accounts);
builder.Services.AddSingleton(tokens);
builder.Services.AddHostedService(sp => new GameServer(data, sp.GetRequiredService<ILogger<GameServer>>()));

var app = builder.Build();
var log = app.Logger;
app.Use(async (ctx, next) =>
{
    await next(ctx);
    log.LogInformation("{Host} {Method} {Path} -> {Code}", ctx.Request.Host.Host, ctx.Request.Method,
        ctx.Request.Path.Value, ctx.Response.StatusCode);
});

AuthServer.Map(app, accounts, tokens, data);
PackStore.Map(app, tokens, PackStore.Build(Path.Combine(stubs, "pack"), Path.Combine(work, "pack"), log));
Sites.Map(app, tokens, data, Path.Combine(work, "received-logs"), Path.Combine(stubs, "game", "out", "client-1.21.1.jar"),
    Path.Combine(work, "launcher-feed"));

log.LogInformation("стенд: данные {Stubs}, рабочая папка {Work}", stubs, work);
app.Run();
