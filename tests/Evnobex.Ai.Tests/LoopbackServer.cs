/*
 * A Kestrel web app that each test builds, starts on a free loopback port and stops on dispose.
 * StartAsync lets a test register services and map its endpoints before the start. ServeFilesAsync
 * adds a catch-all handler that logs every request path and serves bytes for known paths.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evnobex.Ai.Tests;

/// <summary>A Kestrel host on 127.0.0.1 with a free port, for the tests' HTTP peers.</summary>
internal sealed class LoopbackServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LoopbackServer(WebApplication app)
    {
        _app = app;
        // This runs after StartAsync, so Urls holds the address that was actually bound, with the
        // chosen port instead of 0.
        BaseUrl = app.Urls.First();
    }

    public string BaseUrl { get; }

    public static async Task<LoopbackServer> StartAsync(Action<IServiceCollection>? services, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port, so tests can run side by side.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        services?.Invoke(builder.Services);
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return new LoopbackServer(app);
    }

    /// <summary>A server that answers GET path → bytes from the map (404 otherwise) and counts the requests.</summary>
    public static Task<LoopbackServer> ServeFilesAsync(IDictionary<string, byte[]> files, List<string> requests)
        => StartAsync(null, app => app.Run(async ctx =>
        {
            // Kestrel can handle requests in parallel, and the caller's list is not synchronised.
            lock (requests) requests.Add(ctx.Request.Path.Value!);
            if (files.TryGetValue(ctx.Request.Path.Value!, out var bytes))
            {
                ctx.Response.ContentType = "application/octet-stream";
                await ctx.Response.Body.WriteAsync(bytes);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }));

    public async ValueTask DisposeAsync()
    {
        // The host is stopped gracefully before its services are disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
