namespace Evnobex.Ai.Abstractions;

public enum AiCapability
{
    Text,
    Vision,
    ImageGeneration,
}

public enum AiErrorKind
{
    Unauthorized,
    RateLimited,
    NetworkError,
    ContentFiltered,
    Other,
}

/// <summary>
/// Per-call settings; a null member leaves the client's own default in force.
/// </summary>
public sealed record AiCallOptions(
    string? ApiKey = null,
    string? Model = null,
    int? MaxTokens = null,
    double? Temperature = null);

public sealed record AiImage(byte[] Bytes, string MimeType, int? Width, int? Height);

/// <summary>
/// Either a value (IsSuccess) or an error kind with the provider's message.
/// </summary>
public sealed class AiResult<T>
{
    private AiResult(bool isSuccess, T? value, AiErrorKind errorKind, string? message)
    {
        IsSuccess = isSuccess;
        Value = value;
        ErrorKind = errorKind;
        Message = message;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public AiErrorKind ErrorKind { get; }
    public string? Message { get; }

    public static AiResult<T> Success(T value) => new(true, value, default, null);

    public static AiResult<T> Failure(AiErrorKind kind, string message) => new(false, default, kind, message);
}
