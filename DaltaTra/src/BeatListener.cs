/*
 * Hears the beat of whatever the computer plays. A thread of its own chooses the output to hear
 * (Where, given the default device), captures it in loopback through Core Audio's IAudioClient
 * and feeds the samples, mixed to mono, to a BeatTracker. The tracker turns them into an onset
 * strength a hundred times a second, estimates the tempo every half second from the
 * autocorrelation of the last six seconds, finds the phase with a comb over the same span, and
 * keeps a running beat count that each estimate nudges rather than resets. TryBeat maps the wall
 * clock onto the captured stream's clock, so the UI thread can ask at any moment.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DaltaTra;

internal sealed class BeatListener : IDisposable
{
    const int SharedMode = 0, Loopback = 0x00020000, SilentBuffer = 0x2;
    /// <summary>200 ms, in the 100 ns units of IAudioClient.</summary>
    const long BufferTicks = 2_000_000;

    /// <summary>
    /// Given the default playback device's id, the device to hear, or null to hear nothing; a null
    /// selector hears the default. Read when a listener is built, and called on its thread.
    /// </summary>
    internal static Func<string, string?>? Where;

    readonly Func<string, string?>? where = Where;
    readonly BeatTracker tracker = new(48000);
    readonly ManualResetEventSlim stop = new();
    /// <summary>The stream seconds fed so far and the Stopwatch time they were fed at.</summary>
    readonly object clock = new();
    double streamAt;
    long wallAt;
    Thread? thread;

    internal bool Locked => tracker.Locked;

    /// <summary>A second call does nothing.</summary>
    internal void Start()
    {
        if (thread != null || stop.IsSet) return;
        thread = new Thread(Run) { IsBackground = true, Name = "Beat listener" };
        thread.Start();
    }

    /// <summary>
    /// The running beat count now (its fraction is the phase) and the tempo; false while nothing
    /// is locked. Safe from any thread.
    /// </summary>
    internal bool TryBeat(out double beat, out double bpm)
    {
        double at;
        lock (clock) at = streamAt + (Stopwatch.GetTimestamp() - wallAt) / (double)Stopwatch.Frequency;
        return tracker.TryBeat(at, out beat, out bpm);
    }

    void Run()
    {
        IMMDeviceEnumerator devices;
        try { devices = EndpointVolume.Devices(); }
        catch (Exception ex) { Paths.Log("beat listener unavailable: " + ex.Message); return; }
        while (!stop.IsSet)
        {
            try
            {
                if (Choose(devices) is { } id) Capture(devices, id);
                else stop.Wait(1000);
            }
            catch (Exception ex)
            {
                if (stop.IsSet) break;
                Paths.Log("beat listener: " + ex.Message);
                stop.Wait(2000);
            }
        }
        EndpointVolume.Release(devices);
    }

    /// <summary>The device to hear now; null with no playback device or when Where says none.</summary>
    string? Choose(IMMDeviceEnumerator devices)
    {
        string id;
        try
        {
            devices.GetDefaultAudioEndpoint(EndpointVolume.Render, EndpointVolume.Multimedia, out var device);
            device.GetId(out id);
            EndpointVolume.Release(device);
        }
        catch (COMException) { return null; }
        return where == null ? id : where(id);
    }

    /// <summary>
    /// Hears one device until the listener stops or the choice changes (checked every two
    /// seconds). Loopback delivers nothing while nothing plays, so silence is fed for any gap,
    /// keeping the stream's clock with the wall clock and letting the tracker notice the quiet.
    /// </summary>
    void Capture(IMMDeviceEnumerator devices, string id)
    {
        devices.GetDevice(id, out var device);
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        try
        {
            client = EndpointVolume.Activate<IAudioClient>(device);
            client.GetMixFormat(out var format);
            int channels, rate, block;
            Sample kind;
            try
            {
                (channels, rate, block, kind) = Format(format);
                client.Initialize(SharedMode, Loopback, BufferTicks, 0, format, IntPtr.Zero);
            }
            finally { Marshal.FreeCoTaskMem(format); }
            var iid = typeof(IAudioCaptureClient).GUID;
            client.GetService(ref iid, out var service);
            capture = (IAudioCaptureClient)service;
            tracker.Restart(rate);
            Stamp();
            client.Start();
            var raw = new byte[rate * block];
            var mono = new float[rate];
            long fed = Stopwatch.GetTimestamp(), recheck = fed + 2 * Stopwatch.Frequency;
            while (!stop.Wait(10))
            {
                for (capture.GetNextPacketSize(out int size); size > 0; capture.GetNextPacketSize(out size))
                {
                    capture.GetBuffer(out var data, out int frames, out int flags, out _, out _);
                    if (mono.Length < frames) { mono = new float[frames]; raw = new byte[frames * block]; }
                    if ((flags & SilentBuffer) != 0) Array.Clear(mono, 0, frames);
                    else
                    {
                        Marshal.Copy(data, raw, 0, frames * block);
                        Mix(raw.AsSpan(0, frames * block), channels, kind, mono);
                    }
                    capture.ReleaseBuffer(frames);
                    tracker.Feed(mono.AsSpan(0, frames));
                    Stamp();
                    fed = Stopwatch.GetTimestamp();
                }
                var now = Stopwatch.GetTimestamp();
                if (now - fed > Stopwatch.Frequency / 10)
                {
                    var gap = (int)Math.Min(rate, (now - fed) * rate / Stopwatch.Frequency);
                    if (mono.Length < gap) mono = new float[gap];
                    Array.Clear(mono, 0, gap);
                    tracker.Feed(mono.AsSpan(0, gap));
                    Stamp();
                    fed = now;
                }
                if (now > recheck)
                {
                    recheck = now + 2 * Stopwatch.Frequency;
                    if (Choose(devices) != id) return;
                }
            }
        }
        finally
        {
            try { client?.Stop(); } catch (COMException) { }
            // Not hearing anything any more: nothing stays locked.
            tracker.Restart(tracker.SampleRate);
            EndpointVolume.Release(capture);
            EndpointVolume.Release(client);
            EndpointVolume.Release(device);
        }
    }

    void Stamp()
    {
        var seconds = tracker.Seconds;
        lock (clock) { streamAt = seconds; wallAt = Stopwatch.GetTimestamp(); }
    }

    enum Sample { Float, Int16, Int32 }

    /// <summary>
    /// Reads the WAVEFORMATEX of the mix: tag, channels, rate, block size and bits; an extensible
    /// format's real tag is the first field of its subformat GUID at offset 24.
    /// </summary>
    static (int Channels, int Rate, int Block, Sample Kind) Format(IntPtr format)
    {
        int tag = (ushort)Marshal.ReadInt16(format, 0), channels = (ushort)Marshal.ReadInt16(format, 2);
        int rate = Marshal.ReadInt32(format, 4), block = (ushort)Marshal.ReadInt16(format, 12);
        int bits = (ushort)Marshal.ReadInt16(format, 14);
        if (tag == 0xFFFE) tag = Marshal.ReadInt32(format, 24);
        return (tag, bits) switch
        {
            (3, 32) => (channels, rate, block, Sample.Float),
            (1, 16) => (channels, rate, block, Sample.Int16),
            (1, 32) => (channels, rate, block, Sample.Int32),
            _ => throw new NotSupportedException($"mix format {tag} with {bits} bits"),
        };
    }

    static void Mix(ReadOnlySpan<byte> raw, int channels, Sample kind, float[] mono)
    {
        switch (kind)
        {
            case Sample.Float:
                var f = MemoryMarshal.Cast<byte, float>(raw);
                for (int i = 0; i < f.Length / channels; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++) sum += f[i * channels + c];
                    mono[i] = sum / channels;
                }
                break;
            case Sample.Int16:
                var s = MemoryMarshal.Cast<byte, short>(raw);
                for (int i = 0; i < s.Length / channels; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++) sum += s[i * channels + c];
                    mono[i] = sum / channels / 32768f;
                }
                break;
            default:
                var n = MemoryMarshal.Cast<byte, int>(raw);
                for (int i = 0; i < n.Length / channels; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++) sum += n[i * channels + c] / 2147483648f;
                    mono[i] = sum / channels;
                }
                break;
        }
    }

    /// <summary>Safe twice; the thread sees the stop within 10 ms and releases what it holds.</summary>
    public void Dispose() => stop.Set();
}

/// <summary>
/// Tempo and phase over a mono sample stream, with nothing of Windows in it. Feed the samples in
/// order; TryBeat answers for any moment given in the stream's own seconds. Feed, Restart and
/// Seconds belong to one thread; TryBeat and Locked may be called from any other.
/// </summary>
internal sealed class BeatTracker
{
    const int FramesPerSecond = 100;
    /// <summary>Six seconds of onsets are analysed; the first estimate waits for three.</summary>
    const int Span = 6 * FramesPerSecond, Warmup = 3 * FramesPerSecond, Every = FramesPerSecond / 2;
    const double Slowest = 60, Fastest = 180, Likeliest = 120;
    /// <summary>
    /// Below this share of the onsets' energy at the best lag there is no steady beat; noise
    /// reaches about 0.2 now and then, so a lock also needs two estimates that agree.
    /// </summary>
    const double Steady = 0.2;
    /// <summary>A frame quieter than -80 dB is silent; a second and a half of them ends the song.</summary>
    const double Quiet = 1e-8;
    const int Ended = 150;

    readonly double[] onsets = new double[Span];
    int rate, hop, filled, frames, since, quiet;
    double smoothing, low, lowSum, highSum, lastLow, lastHigh;
    long samples;

    readonly object gate = new();
    bool locked;
    /// <summary>Seconds a beat; beat number anchorBeat falls at anchorTime.</summary>
    double period, anchorTime, anchorBeat;
    /// <summary>The beat number the next lock starts at, so the count never runs backwards far.</summary>
    double next;
    /// <summary>While unlocked, the tempo of the last steady estimate (seconds a beat), else 0.</summary>
    double candidate;
    /// <summary>Unsteady estimates in a row, and steady ones that disagree with the locked tempo.</summary>
    int doubts, strikes;

    internal BeatTracker(int sampleRate) => Restart(sampleRate);

    internal int SampleRate => rate;

    /// <summary>The stream time of everything fed since the last restart.</summary>
    internal double Seconds => (double)samples / rate;

    internal bool Locked { get { lock (gate) return locked; } }

    /// <summary>
    /// Starts over on a new stream, unlocked, keeping only where the beat count goes on from.
    /// </summary>
    internal void Restart(int sampleRate)
    {
        lock (gate)
        {
            if (locked) Unlock(Seconds);
            doubts = strikes = 0;
            candidate = 0;
        }
        rate = sampleRate;
        hop = Math.Max(1, (int)Math.Round((double)sampleRate / FramesPerSecond));
        // A one-pole low pass near 150 Hz splits the kick drum from everything above it.
        smoothing = 1 - Math.Exp(-2 * Math.PI * 150 / sampleRate);
        filled = frames = since = quiet = 0;
        low = lowSum = highSum = lastLow = lastHigh = 0;
        samples = 0;
        Array.Clear(onsets);
    }

    internal void Feed(ReadOnlySpan<float> mono)
    {
        foreach (var x in mono)
        {
            low += smoothing * (x - low);
            lowSum += low * low;
            highSum += (x - low) * (x - low);
            if (++filled == hop) Frame();
        }
        samples += mono.Length;
    }

    /// <summary>
    /// One onset frame: how much louder each band got than in the frame before, on a log scale, so
    /// a beat counts by its rise and not by how loud the song is.
    /// </summary>
    void Frame()
    {
        double lowLevel = Math.Log(1 + 1000 * lowSum / hop), highLevel = Math.Log(1 + 1000 * highSum / hop);
        bool silent = (lowSum + highSum) / hop < Quiet;
        onsets[frames % Span] = Math.Max(0, lowLevel - lastLow) + Math.Max(0, highLevel - lastHigh);
        lastLow = lowLevel; lastHigh = highLevel;
        lowSum = highSum = 0; filled = 0;
        frames++; since++;
        quiet = silent ? quiet + 1 : 0;
        if (quiet >= Ended)
        {
            // The song has ended: forget it, so the next one is heard from its own start.
            if (quiet == Ended) lock (gate) if (locked) Unlock(FrameTime(frames - 1));
            since = 0;
        }
        else if (since >= Warmup && since % Every == 0) Estimate();
    }

    /// <summary>The middle of an onset frame, in stream seconds.</summary>
    double FrameTime(double frame) => (frame + 0.5) * hop / rate;

    void Estimate()
    {
        int n = Math.Min(since, Span);
        var e = new double[n];
        for (int i = 0; i < n; i++) e[i] = onsets[(frames - n + i) % Span];
        double mean = e.Average();
        var d = e.Select(v => v - mean).ToArray();
        double fps = (double)rate / hop;
        int shortest = (int)Math.Floor(60 * fps / Fastest), longest = (int)Math.Ceiling(60 * fps / Slowest);
        // Lags up to two thirds of the span, so even the longest still compares a third of it.
        var r = new double[Math.Max(2 * longest + 3, 2 * n / 3)];
        if (n < r.Length) { Doubt(); return; }
        for (int lag = 0; lag < r.Length; lag++)
        {
            double sum = 0;
            for (int i = lag; i < n; i++) sum += d[i] * d[i - lag];
            r[lag] = sum / (n - lag);
        }
        if (r[0] <= 1e-12) { Doubt(); return; }
        // A lag is backed by its double too, and leans towards 120 bpm by one octave's spread,
        // which settles between a tempo and its half or double. A beat that falls between two
        // whole frames splits its peak over both, so each lag is read as its two best of three.
        double Near(int lag) => r[lag - 1] + r[lag] + r[lag + 1] - Math.Min(r[lag], Math.Min(r[lag - 1], r[lag + 1]));
        double Score(int lag) => (Near(lag) + 0.5 * Near(2 * lag)) * Math.Exp(-0.5 * Math.Pow(Math.Log2(60 * fps / lag / Likeliest), 2));
        int best = shortest;
        for (int lag = shortest + 1; lag <= longest; lag++) if (Score(lag) > Score(best)) best = lag;
        if (r[best] / r[0] < Steady) { Doubt(); return; }
        // The tempo is read where the autocorrelation peaks near the furthest multiple of the lag
        // that fits (up to four beats), which divides the error of whole frames by that multiple.
        int times = Math.Clamp((r.Length - 2) / (best + 1), 1, 4), center = best * times, top = center;
        for (int lag = center - times; lag <= center + times; lag++)
            if (lag > 0 && lag < r.Length - 1 && r[lag] > r[top]) top = lag;
        double beatFrames = (top + Peak(r[top - 1], r[top], r[top + 1])) / times;

        // The phase: the offset back from the newest frame whose comb of beats, the recent ones
        // weighing most, gathers the most onset.
        int phases = (int)Math.Ceiling(beatFrames);
        var comb = new double[phases];
        for (int p = 0; p < phases; p++)
        {
            double weight = 1;
            for (double at = n - 1 - p; at >= 0; at -= beatFrames, weight *= 0.85)
            {
                int i = (int)at;
                double f = at - i;
                comb[p] += weight * (e[i] * (1 - f) + (i + 1 < n ? e[i + 1] * f : 0));
            }
        }
        int phase = 0;
        for (int p = 1; p < phases; p++) if (comb[p] > comb[phase]) phase = p;
        double back = phase + Peak(comb[(phase + phases - 1) % phases], comb[phase], comb[(phase + 1) % phases]);
        Heard(beatFrames / fps, FrameTime(frames - 1 - back));
    }

    /// <summary>The offset of a parabola's top through three neighbouring values, within half a step.</summary>
    static double Peak(double before, double at, double after)
    {
        double bend = before - 2 * at + after;
        return bend >= 0 ? 0 : Math.Clamp(0.5 * (before - after) / bend, -0.5, 0.5);
    }

    /// <summary>
    /// One steady estimate: a tempo and the time of the latest beat. Two in a row within 4 % of
    /// each other lock; later ones pull the locked beat halfway towards what was heard, keeping
    /// its count. A different tempo (more than 4 % off) takes over only after three estimates in a
    /// row disagree with the locked one.
    /// </summary>
    void Heard(double seconds, double beatAt)
    {
        lock (gate)
        {
            doubts = 0;
            if (!locked)
            {
                if (candidate > 0 && Math.Abs(seconds / candidate - 1) <= 0.04)
                    (period, anchorTime, anchorBeat, locked, strikes) = (seconds, beatAt, next, true, 0);
                candidate = seconds;
                return;
            }
            double k = Math.Max(0, Math.Round(BeatAt(beatAt)));
            if (Math.Abs(seconds / period - 1) > 0.04)
            {
                if (++strikes >= 3) (period, anchorTime, anchorBeat, strikes) = (seconds, beatAt, k, 0);
                return;
            }
            strikes = 0;
            double expected = anchorTime + (k - anchorBeat) * period;
            anchorTime = expected + 0.5 * (beatAt - expected);
            anchorBeat = k;
            period += 0.5 * (seconds - period);
        }
    }

    /// <summary>Three unsteady estimates in a row (a second and a half) drop the lock.</summary>
    void Doubt()
    {
        lock (gate)
        {
            candidate = 0;
            if (locked && ++doubts >= 3) Unlock(FrameTime(frames - 1));
        }
    }

    void Unlock(double at)
    {
        next = Math.Max(next, Math.Floor(Math.Max(0, BeatAt(at))) + 1);
        locked = false;
        doubts = 0;
        candidate = 0;
    }

    double BeatAt(double at) => anchorBeat + (at - anchorTime) / period;

    /// <summary>The beat count at a stream time (never negative) and the tempo; false unless locked.</summary>
    internal bool TryBeat(double at, out double beat, out double bpm)
    {
        lock (gate)
        {
            beat = bpm = 0;
            if (!locked) return false;
            beat = Math.Max(0, BeatAt(at));
            bpm = 60 / period;
            return true;
        }
    }
}

// Loopback capture, in native slot order.
[ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioClient
{
    void Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid);
    void GetBufferSize(out int frames);
    void GetStreamLatency(out long latency);
    void GetCurrentPadding(out int frames);
    void IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
    void GetMixFormat(out IntPtr format);
    void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
    void Start();
    void Stop();
    void Reset();
    void SetEventHandle(IntPtr handle);
    void GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
}

[ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    void GetBuffer(out IntPtr data, out int frames, out int flags, out long devicePosition, out long counterPosition);
    void ReleaseBuffer(int frames);
    void GetNextPacketSize(out int frames);
}
