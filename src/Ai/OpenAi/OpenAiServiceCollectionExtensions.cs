using Evnobex.Ai.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evnobex.Ai.OpenAi;

public static class OpenAiServiceCollectionExtensions
{
    /// <summary>
    /// Register the OpenAI provider: its options, its <see cref="IAiClientFactory"/> for the
    /// proxy, and the real text, vision and image clients with the configured key for apps
    /// without the proxy (<c>AddEvnobexAiProxy</c> replaces those with its proxy clients).
    /// </summary>
    public static IServiceCollection AddEvnobexAiOpenAi(
        this IServiceCollection services,
        Action<OpenAiOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddHttpClient();
        var options = services.AddOptions<OpenAiOptions>();
        if (configure is not null) options.Configure(configure);

        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiClientFactory, OpenAiAiClientFactory>());

        services.TryAddScoped<ITextAiClient, OpenAiTextClient>();
        services.TryAddScoped<IVisionAiClient, OpenAiVisionClient>();
        services.TryAddScoped<IImageGenAiClient, OpenAiImageClient>();

        return services;
    }
}
