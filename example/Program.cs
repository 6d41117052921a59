using Evnobex.Ai.Example.Components;
using Evnobex.Ai.OpenAi;
using Evnobex.Ai.Proxy;

var builder = WebApplication.CreateBuilder(args);
// Serves the library's JS modules from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents()
    // getPixels sends the whole RGBA image back over the circuit.
    .AddHubOptions(o => o.MaximumReceiveMessageSize = 64 * 1024 * 1024);

builder.Services.AddEvnobexAiOpenAi(o => builder.Configuration.GetSection("OpenAI").Bind(o));
builder.Services.AddEvnobexAiProxy(o => builder.Configuration.GetSection("EvnobexAiProxy").Bind(o));

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapEvnobexAiProxy();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();
