namespace Evnobex.Components.AI;

using Evnobex.Components.AI.ModelHandling.Audio;

/// <summary>
/// Browser-based audio source that receives audio data from JavaScript via SignalR.
/// This is a lightweight implementation that doesn't require native audio dependencies.
/// </summary>
public class BrowserAudioSource : IAwaitableAudioSource, IDisposable
{
    private readonly uint _sampleRate;
    private readonly ushort _channels;
    private readonly ushort _bitsPerSample;

    private bool _isRecording;
    private bool _isInitialized;
    private bool _isFlushed;
    private int _waitCallCount;
    private int _getSamplesCallCount;

    private readonly List<float> _samples = new();
    /// <summary>
    /// Holds the same audio as _samples, as raw bytes, for the byte-based frame readers.
    /// </summary>
    private readonly List<byte> _rawBytes = new(); // Raw 16-bit PCM bytes from browser
    private readonly object _lock = new();
    /// <summary>
    /// Starts at zero. Each incoming chunk and each Flush releases it once, waking a waiter early.
    /// </summary>
    private readonly SemaphoreSlim _samplesAvailable = new(0);

    /// <summary>
    /// Creates a new browser-based audio source.
    /// </summary>
    /// <param name="sampleRate">Expected sample rate of incoming audio.</param>
    /// <param name="channels">Number of audio channels.</param>
    /// <param name="bitsPerSample">Bits per sample in incoming audio.</param>
    public BrowserAudioSource(uint sampleRate = 16000, ushort channels = 1, ushort bitsPerSample = 16)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _bitsPerSample = bitsPerSample;
        _isInitialized = true;
    }

    /// <inheritdoc />
    public uint SampleRate => _sampleRate;

    /// <inheritdoc />
    public ushort ChannelCount => _channels;

    /// <inheritdoc />
    public ushort BitsPerSample => _bitsPerSample;

    /// <inheritdoc />
    public bool IsInitialized => _isInitialized;

    /// <inheritdoc />
    public bool IsFlushed => _isFlushed;

    /// <inheritdoc />
    public TimeSpan Duration
    {
        get
        {
            lock (_lock)
            {
                // Example: 32000 samples at 16000 Hz mono is 2 seconds.
                return TimeSpan.FromSeconds((double)_samples.Count / (_sampleRate * _channels));
            }
        }
    }

    /// <inheritdoc />
    public TimeSpan TotalDuration => Duration;

    /// <inheritdoc />
    public long FramesCount
    {
        get
        {
            lock (_lock)
            {
                return _samples.Count / _channels;
            }
        }
    }

    /// <summary>
    /// Adds audio data received from the browser.
    /// </summary>
    /// <param name="base64Data">Base64-encoded PCM audio data.</param>
    public void AddAudioData(string base64Data)
    {
        // Chunks that arrive while not recording are dropped, not buffered.
        if (string.IsNullOrEmpty(base64Data) || !_isRecording)
            return;

        try
        {
            var bytes = Convert.FromBase64String(base64Data);
            // An odd trailing byte yields no float sample but still goes into _rawBytes.
            int sampleCount = bytes.Length / 2;
            var floatSamples = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                var sample = BitConverter.ToInt16(bytes, i * 2);
                // Divides a signed 16-bit sample by 32768 to map it into [-1, 1); -32768 becomes
                // -1.0.
                floatSamples[i] = sample / 32768.0f;
            }

            // Both buffers are appended under one lock so readers never see one updated without
            // the other.
            lock (_lock)
            {
                _samples.AddRange(floatSamples);
                _rawBytes.AddRange(bytes);
            }

            // Signal that new samples are available
            try
            {
                _samplesAvailable.Release();
            }
            catch (SemaphoreFullException)
            {
                // Ignore - semaphore is already signaled
            }
        }
        catch (Exception)
        {
            // Ignore malformed data
        }
    }

    /// <summary>
    /// Starts recording.
    /// </summary>
    public void StartRecording()
    {
        // Starting a recording discards all earlier audio and clears the flushed state.
        lock (_lock)
        {
            _isRecording = true;
            _isFlushed = false;
            _samples.Clear();
            _rawBytes.Clear();
        }
    }

    /// <summary>
    /// Stops recording.
    /// </summary>
    public void StopRecording()
    {
        lock (_lock)
        {
            _isRecording = false;
        }
        // Flushing on stop lets any pending wait return instead of polling forever.
        Flush();
    }

    /// <summary>
    /// Gets whether audio is currently being recorded.
    /// </summary>
    public bool IsRecording => _isRecording;

    /// <inheritdoc />
    /// <remarks>
    /// Browser audio source is always initialized immediately.
    /// </remarks>
    public Task WaitForInitializationAsync(CancellationToken cancellationToken)
    {
        // Browser audio source is always ready
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task WaitForNewSamplesAsync(long sampleCount, CancellationToken cancellationToken)
    {
        _waitCallCount++;

        // Use semaphore-based waiting with timeout for responsiveness
        while (!cancellationToken.IsCancellationRequested && !_isFlushed)
        {
            lock (_lock)
            {
                // Needs strictly more samples than requested before returning.
                if (_samples.Count > sampleCount || _isFlushed)
                {
                    return;
                }
            }

            // Wait for new samples with timeout
            try
            {
                await _samplesAvailable.WaitAsync(100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <inheritdoc />
    public async Task WaitForNewSamplesAsync(TimeSpan minimumDuration, CancellationToken cancellationToken)
    {
        _waitCallCount++;

        while (!cancellationToken.IsCancellationRequested && !_isFlushed)
        {
            lock (_lock)
            {
                var currentDuration = TimeSpan.FromSeconds((double)_samples.Count / (_sampleRate * _channels));
                if (currentDuration > minimumDuration || _isFlushed)
                {
                    return;
                }
            }

            // Wait for new samples with timeout
            try
            {
                await _samplesAvailable.WaitAsync(100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <inheritdoc />
    public void Flush()
    {
        // Once set, the wait methods return at once until StartRecording clears the flag.
        lock (_lock)
        {
            _isFlushed = true;
        }

        // Wake up any waiting tasks
        try
        {
            _samplesAvailable.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signaled
        }
    }

    /// <inheritdoc />
    public Task<Memory<float>> GetSamplesAsync(long startFrame, int maxFrames = int.MaxValue, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _getSamplesCallCount++;
            // Frames become sample indices by multiplying by the channel count. Asking from past
            // the end returns empty.
            var startIndex = (int)(startFrame * _channels);
            var availableSamples = _samples.Count - startIndex;

            if (availableSamples <= 0)
                return Task.FromResult(Memory<float>.Empty);

            var samplesToReturn = (int)Math.Min((long)maxFrames * _channels, availableSamples);
            var result = _samples.GetRange(startIndex, samplesToReturn).ToArray();
            return Task.FromResult<Memory<float>>(result);
        }
    }

    /// <inheritdoc />
    public Task<Memory<byte>> GetFramesAsync(long startFrame, int maxFrames = int.MaxValue, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Bytes per frame; mono 16-bit gives 2, so frame 100 starts at byte 200.
            var bytesPerSample = _channels * (_bitsPerSample / 8);
            var startIndex = (int)(startFrame * bytesPerSample);
            var availableBytes = _rawBytes.Count - startIndex;

            if (availableBytes <= 0)
                return Task.FromResult(Memory<byte>.Empty);

            var bytesToReturn = (int)Math.Min((long)maxFrames * bytesPerSample, availableBytes);
            var result = _rawBytes.GetRange(startIndex, bytesToReturn).ToArray();
            return Task.FromResult<Memory<byte>>(result);
        }
    }

    /// <inheritdoc />
    public Task<int> CopyFramesAsync(Memory<byte> destination, long startFrame, int maxFrames = int.MaxValue, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var bytesPerSample = _channels * (_bitsPerSample / 8);
            var startIndex = (int)(startFrame * bytesPerSample);
            var availableBytes = _rawBytes.Count - startIndex;

            if (availableBytes <= 0)
                return Task.FromResult(0);

            // Capped by the frames requested, the bytes available and the destination size. The
            // return value counts whole frames copied.
            var bytesToCopy = (int)Math.Min(Math.Min((long)maxFrames * bytesPerSample, availableBytes), destination.Length);
            var source = _rawBytes.GetRange(startIndex, bytesToCopy).ToArray();
            source.AsSpan().CopyTo(destination.Span);
            return Task.FromResult(bytesToCopy / bytesPerSample);
        }
    }

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose()
    {
        // Stops and flushes before clearing, so waiters are released before the semaphore is
        // disposed.
        StopRecording();
        lock (_lock)
        {
            _samples.Clear();
            _rawBytes.Clear();
            _isInitialized = false;
        }
        _samplesAvailable.Dispose();
    }
}
