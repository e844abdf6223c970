/*
 * Produces the simulated signal of one channel. Prepare copies the generator's waveform, coupling,
 * gain, amplitude, offset and phase step into a ChannelState window. For the length of a call,
 * StreamSamples loads those values back from the window and builds each sample in ComputeSample
 * from the waveform, a coupling-dependent offset and table noise. It passes each sample to the
 * registered writers until one refuses. Converters turn volts into codes for NextSample and for
 * the top and bottom codes, and a worker thread woken by Generate waits for the trigger before
 * marking the window captured.
 */
using System;
using System.Collections.Generic;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

/// <summary>
/// When several converters are registered, invoking them returns the last one's code, while each of
/// them can add to overflow through the reference.
/// </summary>
public delegate short SampleConverter(float volt, ref short overflow);

/// <summary>
/// A writer returns false to refuse a sample. With several registered, only the last writer's
/// answer is seen.
/// </summary>
public delegate bool SampleWriter(float value, bool forceWrite);

public partial class SignalGenerator
{
    private SampleConverter converters;

    /// <summary>
    /// Synchronized locks the instance, so adding and removing delegates do not interleave with
    /// each other.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void AddConverter(SampleConverter converter)
    {
        converters += converter;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void RemoveConverter(SampleConverter converter)
    {
        converters -= converter;
    }

    private SampleWriter sampleWriters;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void AddSampleWriter(SampleWriter writer)
    {
        sampleWriters += writer;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void RemoveSampleWriter(SampleWriter writer)
    {
        sampleWriters -= writer;
    }

    private ChannelState source;

    private readonly Guid id;

    private readonly object stateLock = new object();

    /// <summary>
    /// running gates SetWaveform, SetCustomWaveform and the waveform part of ComputeSample; while
    /// it is false only noise is produced.
    /// </summary>
    private bool running;

    private bool isAlive;

    private Velbebex.Common.DalDefinitions.WaveType waveType;

    private Velbebex.Common.DalDefinitions.Coupling coupling;

    private ChannelTrigger channelTrigger;

    private readonly System.Threading.Thread workerThread;

    private readonly System.Threading.EventWaitHandle wakeEvent;

    private bool generating;

    /// <summary>
    /// suppressed decides whether a finished capture's window is displayed, and GenerateDefault
    /// clears it.
    /// </summary>
    private bool suppressed;

    private TriggerController trigger;

    private System.Threading.EventWaitHandle completionHandle;

    private float frequency;

    private float amplitude;

    private float offset;

    private float stopFrequency;

    private float frequencyIncrement;

    private short minValue;

    private short maxValue;

    private short minCode;

    private short maxCode;

    private short lastCode;

    private short overflow;

    private float gain;

    private readonly Dictionary<float, double> valueCache;

    private double phase;

    /// <summary>
    /// sampleOffset is the startSample of the last Prepare. It is added to noise indices in
    /// StreamSamples and to waveform indices in NextSample.
    /// </summary>
    private ulong sampleOffset;

    private readonly Random random;

    private short[] customWaveform;

    private double timeOffset;

    private double elapsedTime;

    private double sampleInterval;

    private L.RangeSetting range;

    private bool sweepUp;

    private bool triggered;

    private bool waitingForTrigger;

    private bool blockComplete;

    private bool streaming;

    private short primaryCapture;

    private short secondaryCapture;

    public SignalGenerator()
    {
        this.id = Guid.NewGuid();
        this.running = false;
        this.suppressed = false;
        this.SetAlive(true);
        this.valueCache = new Dictionary<float, double>(10000);
        this.wakeEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
        this.random = new Random();
        this.workerThread = new System.Threading.Thread(this.GeneratorLoop);
        // The worker starts at once and blocks on the unset manual-reset wake event until Generate
        // or Stop signals it.
        this.workerThread.Start();
    }

    public bool IsRunning()
    {
        return this.running;
    }

    public void SetRunning(bool running)
    {
        this.running = running;
    }

    public void Generate(ChannelTrigger channelTrigger, TriggerController trigger, System.Threading.EventWaitHandle completionHandle, ChannelState window, double interval, ulong startSample)
    {
        this.Prepare(completionHandle, trigger, channelTrigger, window, interval, startSample);
        // generating is raised only after Prepare has stored everything the worker reads.
        this.generating = true;
        this.wakeEvent.Set();
    }

    public void GenerateDefault(ChannelTrigger channelTrigger, TriggerController trigger, ChannelState window, double interval, ulong startSample)
    {
        this.suppressed = false;
        // This path passes no completion handle and does not wake the worker; only the top and
        // bottom codes are computed.
        this.Prepare((System.Threading.EventWaitHandle)null, trigger, channelTrigger, window, interval, startSample);
        if (this.channelTrigger.IsEnabled())
        {
            // Block mode and every other mode both compute the top code first, then the bottom
            // code. At least one converter must be registered, or invoking the null delegate
            // throws.
            if (this.channelTrigger.GetMode() == L.ChannelMode.Block)
            {
                this.CapturePrimary(out this.primaryCapture);
                this.CaptureSecondary(out this.secondaryCapture);
                return;
            }
            this.CaptureBoth(out this.primaryCapture, out this.secondaryCapture);
        }
    }

    /// <summary>
    /// Keeps the capture's arguments, draws a new phase and records the generator's settings into
    /// the window, where StreamSamples reads them back.
    /// </summary>
    private void Prepare(System.Threading.EventWaitHandle completionHandle, TriggerController trigger, ChannelTrigger channelTrigger, ChannelState window, double interval, ulong startSample)
    {
        this.completionHandle = completionHandle;
        this.trigger = trigger;
        this.channelTrigger = channelTrigger;
        this.source = window;
        this.sampleInterval = interval;
        this.sampleOffset = startSample;
        this.phase = this.GetRandomPhase();
        window.Waveform = this.waveType;
        window.InputCoupling = this.coupling;
        // gain is stored as Threshold and offset as TriggerLevel, and StreamSamples reads them
        // back from those same properties.
        window.Threshold = this.GetGain();
        window.Amplitude = this.amplitude;
        window.TriggerLevel = this.offset;
        // Phase step per sample; the interval is in nanoseconds.
        window.Maximum = 6.283185307179586 * this.frequency * interval * 1E-09;
        // The step stored in Maximum is 2π × 1000 × 1000e-9 ≈ 0.00628 rad for 1000 Hz at 1000 ns.
        // FirstSample and Position both start at startSample.
        window.FirstSample = startSample;
        window.Position = startSample;
        // Every window shares the one precomputed noise table.
        window.SampleSeries = NoiseGenerator.Instance;
    }

    /// <summary>
    /// Converts the top of the signal, offset plus amplitude, and keeps it as the window's MaxCode.
    /// </summary>
    private void CapturePrimary(out short code)
    {
        code = this.converters(this.offset + this.amplitude, ref this.overflow);
        this.source.MaxCode = code;
    }

    /// <summary>
    /// Converts the bottom of the signal, offset minus amplitude, and keeps it as the window's
    /// MinCode.
    /// </summary>
    private void CaptureSecondary(out short code)
    {
        code = this.converters(this.offset - this.amplitude, ref this.overflow);
        this.source.MinCode = code;
    }

    /// <summary>
    /// Uses the same order as the Block path in GenerateDefault: the top code first, then the
    /// bottom, each stored in the window.
    /// </summary>
    private void CaptureBoth(out short primary, out short secondary)
    {
        this.CapturePrimary(out primary);
        this.CaptureSecondary(out secondary);
    }

    public bool SetWaveform(float frequency, float amplitude, float offset, Velbebex.Common.DalDefinitions.WaveType waveType)
    {
        bool result = true;
        // While running is false the settings are left unchanged, and true is still returned.
        if (this.running)
        {
            // Accepted ranges are frequency 0 to 1e11, amplitude above 0 up to 100, and offset
            // -100 to 100.
            if (frequency < 0f || frequency > 1E+11)
            {
                result = false;
            }
            else if (amplitude <= 0f || amplitude > 100f)
            {
                result = false;
            }
            else if (offset < -100f || offset > 100f)
            {
                result = false;
            }
            else
            {
                this.frequency = frequency;
                this.amplitude = amplitude;
                this.offset = offset;
                this.waveType = waveType;
                // For the four table waveforms, the offset is replaced by the table's mean divided
                // by 1000, the same scale ComputeSample reads the tables at, so the offset
                // argument has no effect.
                switch (this.waveType)
                {
                    case Velbebex.Common.DalDefinitions.WaveType.Gaussian:
                        this.offset = SignalGenerator.Average(global::i.b) / 1000f;
                        break;
                    case Velbebex.Common.DalDefinitions.WaveType.Sinc:
                        this.offset = SignalGenerator.Average(global::i.a) / 1000f;
                        break;
                    case Velbebex.Common.DalDefinitions.WaveType.DCVoltage:
                        this.offset = SignalGenerator.Average(global::i.d) / 1000f;
                        break;
                    case Velbebex.Common.DalDefinitions.WaveType.HalfSine:
                        this.offset = SignalGenerator.Average(global::i.c) / 1000f;
                        break;
                }
                // A capture already waiting is restarted. generating is cleared and the wake event
                // is waited on for up to 1000 ms; then generating is raised and the worker is
                // woken again.
                if (this.generating)
                {
                    this.generating = false;
                    this.wakeEvent.WaitOne(1000, false);
                    this.generating = true;
                    this.wakeEvent.Set();
                }
            }
        }
        return result;
    }

    public double GetRandomPhase()
    {
        // The phase lies in [0.001, 0.001 + 2π).
        return 0.001 + 6.283185307179586 * this.random.NextDouble();
    }

    public bool SetCustomWaveform(float frequency, float amplitude, float offset, short[] samples)
    {
        bool result = true;
        if (this.running)
        {
            if (frequency < 0f || frequency > 1E+11)
            {
                result = false;
            }
            else if (amplitude <= 0f || amplitude > 100f)
            {
                result = false;
            }
            else if (offset < -100f || offset > 100f)
            {
                result = false;
            }
            else
            {
                this.frequency = frequency;
                this.amplitude = amplitude;
                this.offset = offset;
                this.waveType = Velbebex.Common.DalDefinitions.WaveType.Arbitrary;
                // The samples are copied, so the caller's array can change later without affecting
                // the waveform. ComputeSample centres them on 2047, so code 2047 gives 0.
                this.customWaveform = new short[samples.Length];
                Array.Copy(samples, this.customWaveform, this.customWaveform.Length);
                if (this.generating)
                {
                    this.generating = false;
                    this.wakeEvent.WaitOne(1000, false);
                    this.generating = true;
                    this.wakeEvent.Set();
                }
            }
        }
        return result;
    }

    public uint StreamSamples(float time, uint startIndex, uint count, uint step)
    {
        bool written = false;
        // The generator's own settings are saved and replaced by the window's for this call, then
        // restored before returning.
        Velbebex.Common.DalDefinitions.WaveType savedWaveType = this.waveType;
        float savedGain = this.GetGain();
        Velbebex.Common.DalDefinitions.Coupling savedCoupling = this.coupling;
        float savedAmplitude = this.amplitude;
        float savedOffset = this.offset;
        this.waveType = this.source.Waveform;
        this.coupling = this.source.InputCoupling;
        this.SetGain(this.source.Threshold);
        this.amplitude = this.source.Amplitude;
        this.offset = this.source.TriggerLevel;
        if (!this.running)
        {
            for (uint index = 0u; index < count; index += 1u)
            {
                float value = this.source.ReadSample((ulong)index);
                // When not running, the stored noise is replayed at Scale / 100, so Scale 50
                // halves it; ComputeSample adds noise at Scale / 200 instead.
                value = (float)((double)value * ((double)this.source.Scale / 100.0));
                // Flags the last sample, so writers can flush.
                written = this.sampleWriters(value, count == index + 1u);
                if (!written)
                {
                    // count becomes the number of samples accepted before the refusal.
                    count = index;
                    break;
                }
            }
        }
        else
        {
            // The start phase is 2π f times the window Offset, wrapped to one turn, plus the
            // per-sample step times that Offset.
            double startPhase = 6.283185307179586 * this.GetFrequency() * this.source.Offset;
            double phaseStep = this.source.Maximum;
            startPhase = SignalGenerator.Modulo(startPhase, 6.283185307179586);
            startPhase += this.source.Maximum * this.source.Offset;
            for (uint index = 0u; index < count; index += step)
            {
                // The waveform index adds the batch start, the channel's sample offset and the
                // window Position. The noise index runs from the window's FirstSample plus the
                // generator's sampleOffset.
                float sample = this.ComputeSample(startPhase, phaseStep, index + startIndex + this.channelTrigger.GetSampleOffset() + this.source.Position, this.source.FirstSample + this.sampleOffset + index, true);
                written = this.sampleWriters(sample, index + step >= count);
                if (!written)
                {
                    // With step 3, count 10 writes indices 0, 3, 6 and 9, and the rounding below
                    // gives (10 + 2) / 3 = 4. A refusal at index 6 leaves count 6, which gives (6
                    // + 2) / 3 = 2.
                    count = index;
                    break;
                }
            }
            // One sample was written per step.
            count = (count + step - 1u) / step;
        }
        this.waveType = savedWaveType;
        this.SetGain(savedGain);
        this.coupling = savedCoupling;
        this.amplitude = savedAmplitude;
        this.offset = savedOffset;
        return count;
    }

    /// <summary>
    /// One streamed sample: the signal at the drawn phase for sample sampleOffset + index,
    /// converted to a code by the converters.
    /// </summary>
    public short NextSample(uint index, ref short overflow)
    {
        // Unlike StreamSamples, this uses the random phase drawn in Prepare and recomputes the
        // step from the current frequency and interval.
        float sample = this.ComputeSample(this.phase, 6.283185307179586 * this.frequency * this.sampleInterval * 1E-09, this.sampleOffset + index, this.source.FirstSample + index, true);
        return this.converters(sample, ref overflow);
    }

    public double GetPhaseRate()
    {
        return this.GetFrequency() * (double)this.amplitude * 3.141592653589793;
    }

    private static float Average(int[] values)
    {
        double sum = 0.0;
        for (int index = 0; index < values.Length; index++)
        {
            sum += (double)values[index];
        }
        // An empty array gives 0 / 0, which is NaN.
        return (float)(sum / (double)values.Length);
    }

    private float ComputeSample(double startPhase, double phaseStep, ulong sampleIndex, ulong noiseIndex, bool wrap)
    {
        double value = 0.0;
        float angle;
        // Both callers pass wrap = true, so the angle lies in [0, 2π).
        if (wrap)
        {
            angle = (float)SignalGenerator.Modulo(startPhase + phaseStep * (double)sampleIndex, 6.283185307179586);
        }
        else
        {
            angle = (float)(startPhase + phaseStep * (double)sampleIndex);
        }
        if (this.running)
        {
            if (startPhase < 0.0)
            {
                startPhase += 6.283185307179586;
            }
            // Table waveforms run over 4π, so one pass through a table spans two turns of the
            // angle. Negative start phases are shifted up by 2π first.
            float position = (float)SignalGenerator.Modulo(startPhase + phaseStep * (double)sampleIndex, 12.566370614359172);
            int length;
            switch (this.waveType)
            {
                case Velbebex.Common.DalDefinitions.WaveType.Sine:
                    value = this.amplitude * Math.Sin((double)angle);
                    break;
                // The triangle runs from -A at 0 to A at π and back to -A at 2π.
                case Velbebex.Common.DalDefinitions.WaveType.Triangle:
                    if (angle < 3.141592653589793)
                    {
                        value = 2f * this.amplitude / 3.141592653589793 * angle - this.amplitude;
                    }
                    else
                    {
                        value = -2f * this.amplitude / 3.141592653589793 * angle + 3f * this.amplitude;
                    }
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.Square:
                    value = (angle < 3.141592653589793) ? this.amplitude : -this.amplitude;
                    break;
                // RampUp rises from -A at 0 to A at 2π, and RampDown is its mirror.
                case Velbebex.Common.DalDefinitions.WaveType.RampUp:
                    value = this.amplitude * (angle / 3.141592653589793 - 1.0);
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.RampDown:
                    value = this.amplitude * (1.0 - angle / 3.141592653589793);
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.Arbitrary:
                    length = this.customWaveform.Length;
                    // The custom waveform repeats every 2π: positions 0 to 2π and 2π to 4π each
                    // map across the whole array.
                    position = position * length / 6.2831855f % length;
                    value = this.amplitude * (this.customWaveform[(int)position] - 2047) / 2048f;
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.Sinc:
                    length = global::i.a.Length;
                    position = position * length / 12.566371f % length;
                    // Table entries are divided by 1000 and are not scaled by the amplitude.
                    value = global::i.a[(int)position] / 1000.0;
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.Gaussian:
                    length = global::i.b.Length;
                    position = position * length / 12.566371f % length;
                    value = global::i.b[(int)position] / 1000.0;
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.DCVoltage:
                    length = global::i.d.Length;
                    position = position * length / 12.566371f % length;
                    value = global::i.d[(int)position] / 1000.0;
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.HalfSine:
                    length = global::i.c.Length;
                    position = position * length / 12.566371f % length;
                    value = global::i.c[(int)position] / 1000.0;
                    break;
            }
            switch (this.waveType)
            {
                case Velbebex.Common.DalDefinitions.WaveType.Sine:
                case Velbebex.Common.DalDefinitions.WaveType.Square:
                case Velbebex.Common.DalDefinitions.WaveType.Triangle:
                case Velbebex.Common.DalDefinitions.WaveType.RampUp:
                case Velbebex.Common.DalDefinitions.WaveType.RampDown:
                case Velbebex.Common.DalDefinitions.WaveType.Arbitrary:
                    // With DC coupling the periodic waves are raised by offset plus gain; other
                    // couplings add nothing.
                    value += (this.GetCoupling() == Velbebex.Common.DalDefinitions.Coupling.VELBEBEX_DC) ? (this.offset + this.GetGain()) : 0.0;
                    break;
                case Velbebex.Common.DalDefinitions.WaveType.Sinc:
                case Velbebex.Common.DalDefinitions.WaveType.Gaussian:
                case Velbebex.Common.DalDefinitions.WaveType.HalfSine:
                case Velbebex.Common.DalDefinitions.WaveType.DCVoltage:
                    // Table waves keep their values under DC coupling. Otherwise the offset, which
                    // SetWaveform set to the table mean, is subtracted, centring the table on
                    // zero.
                    value -= (this.GetCoupling() == Velbebex.Common.DalDefinitions.Coupling.VELBEBEX_DC) ? 0.0 : ((double)this.offset);
                    break;
            }
        }
        // Noise is added whether or not the generator is running, at Scale / 200 of the table
        // value.
        float noise = this.source.ReadSample(noiseIndex);
        value += (double)noise * ((double)this.source.Scale / 200.0);
        return (float)value;
    }

    public Velbebex.Common.DalDefinitions.Coupling GetCoupling()
    {
        return this.coupling;
    }

    public void SetCoupling(Velbebex.Common.DalDefinitions.Coupling coupling)
    {
        this.coupling = coupling;
    }

    public float GetGain()
    {
        return this.gain;
    }

    public void SetGain(float gain)
    {
        this.gain = gain;
    }

    public ChannelState GetSource()
    {
        return this.source;
    }

    public void SetSource(ChannelState source)
    {
        this.source = source;
    }

    public L.RangeSetting GetRangeSelection()
    {
        return this.source.Range;
    }

    public void Suppress(bool suppressed)
    {
        this.suppressed = suppressed;
        // Forcing the trigger lets a worker waiting in GeneratorLoop finish the capture, which
        // then leaves the window hidden while suppressed.
        if (this.trigger != null)
        {
            this.trigger.SetForced(true);
        }
    }

    private bool IsAlive()
    {
        bool result;
        lock (this.stateLock)
        {
            result = this.isAlive;
        }
        return result;
    }

    private void SetAlive(bool alive)
    {
        lock (this.stateLock)
        {
            this.isAlive = alive;
        }
    }

    private static double Modulo(double value, double divisor)
    {
        // Works on magnitudes, so a negative value maps like its positive: Modulo(-1, 2π) is 1,
        // not 2π - 1.
        double remainder = (Math.Abs(value) - Math.Abs(divisor) * Math.Floor(Math.Abs(value) / Math.Abs(divisor))) * (double)Math.Sign(value);
        return Math.Abs(remainder);
    }

    public TriggerController GetTrigger()
    {
        return this.trigger;
    }

    public void SetTrigger(TriggerController trigger)
    {
        this.trigger = trigger;
    }

    /// <summary>
    /// Worker thread body: each capture waits until the trigger, if any, is forced or its hold-off
    /// has passed, then marks the window captured and signals the completion handle.
    /// </summary>
    private void GeneratorLoop()
    {
        while (this.IsAlive())
        {
            this.wakeEvent.WaitOne();
            // The event is manual-reset, so it must be cleared here or the next wait would return
            // at once.
            this.wakeEvent.Reset();
            if (this.generating)
            {
                // Polls every millisecond. The first ArmTrigger call arms the controller, and
                // later calls report whether the hold-off has passed; without a trigger controller
                // the capture completes at once.
                while (this.IsAlive() && this.trigger != null && !this.trigger.IsForced() && !this.trigger.ArmTrigger())
                {
                    System.Threading.Thread.Sleep(1);
                }
                this.source.IsCapturing = true;
                this.source.IsDisplayed = !this.suppressed;
                this.generating = false;
                if (this.completionHandle != null)
                {
                    this.completionHandle.Set();
                }
            }
        }
    }

    public void Stop()
    {
        // isAlive is cleared before the wake, so the loop sees it false as soon as it wakes.
        this.SetAlive(false);
        this.wakeEvent.Set();
    }

    public float GetFrequency()
    {
        return this.frequency;
    }
}
