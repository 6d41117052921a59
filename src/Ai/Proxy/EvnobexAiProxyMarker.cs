namespace Evnobex.Ai.Proxy;

/// <summary>
/// Marker for the affirmative "proxy mode is in effect; the real provider
/// clients should not start" signal. Registering this with the DI container
/// tells <c>EvnobexAiProvider</c> to stay on the proxy clients. Apps that
/// do not call <c>AddEvnobexAiProxy</c> do not see this marker; they get the real
/// provider clients.
/// </summary>
internal sealed class EvnobexAiProxyMarker : Evnobex.Ai.Abstractions.IEvnobexAiProxyMarker
{
}
