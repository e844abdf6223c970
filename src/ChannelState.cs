/*
 * Holds one channel's capture settings and progress as mutable fields behind get/set properties;
 * only the channel, the enabled flag and the starting range are fixed by the constructor. The
 * constructor ends with Reset, which clears only the capturing flag, offset and position, so every
 * other setting keeps whatever value a caller last gave it. Sample values are read through the
 * attached noise generator, and the start and end indexes come straight from FirstSample and
 * Position.
 */
using System;
using Velbebex.Common.DalDefinitions;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

/// <summary>
/// Represents a buffer for capturing data.
/// </summary>
public class ChannelState
{
    /// <summary>
    /// Readonly with no setter, so the enabled flag given to the constructor cannot change for this
    /// state.
    /// </summary>
    private readonly bool isEnabled;
    private bool isDisplayed;
    private bool isCapturing;
    private WaveType waveform;
    private double offset;
    private ulong position;
    private float scale;
    private double minimum;
    private double maximum;
    private double fullScale;
    private float threshold;
    private NoiseGenerator sampleSeries;
    private short minCode;
    private short maxCode;
    /// <summary>
    /// Starts as the maxRange passed to the constructor and can be replaced later through Range.
    /// </summary>
    private L.RangeSetting range;
    private float amplitude;
    private Coupling inputCoupling;
    private readonly L.Channel channel;
    private float triggerLevel;
    private float delay;
    private ulong decimation;
    private ulong firstSample;

    public ChannelState(L.Channel channel, bool enabled, L.RangeSetting maxRange)
    {
        isEnabled = enabled;
        range = maxRange;
        this.channel = channel;
        // Reset runs last, so a new state starts not capturing with zero offset and zero position.
        Reset();
    }

    public bool IsCapturing
    {
        get { return isCapturing; }
        set { isCapturing = value; }
    }

    public double Offset
    {
        get { return offset; }
        set { offset = value; }
    }

    public NoiseGenerator SampleSeries
    {
        get { return sampleSeries; }
        set { sampleSeries = value; }
    }

    public bool IsDisplayed
    {
        get { return isDisplayed; }
        set { isDisplayed = value; }
    }

    public short MinCode
    {
        get { return minCode; }
        set { minCode = value; }
    }

    public short MaxCode
    {
        get { return maxCode; }
        set { maxCode = value; }
    }

    public ulong Position
    {
        get { return position; }
        set { position = value; }
    }

    /// <summary>
    /// Weight of the noise table in the generated samples.
    /// </summary>
    public float Scale
    {
        get { return scale; }
        set { scale = value; }
    }

    public double Minimum
    {
        get { return minimum; }
        set { minimum = value; }
    }

    public double Maximum
    {
        get { return maximum; }
        set { maximum = value; }
    }

    public double FullScale
    {
        get { return fullScale; }
        set { fullScale = value; }
    }

    /// <summary>
    /// Divides scale by fullScale and truncates toward zero: scale 1000 and fullScale 250 give 4,
    /// while 1000 over 300 gives 3.
    /// </summary>
    public ulong SampleCount => (ulong)(scale / fullScale);

    public L.Channel Channel => channel;

    public float Threshold
    {
        get { return threshold; }
        set { threshold = value; }
    }

    public L.RangeSetting Range
    {
        get { return range; }
        set { range = value; }
    }

    public bool IsEnabled => isEnabled;

    public WaveType Waveform
    {
        get { return waveform; }
        set { waveform = value; }
    }

    public float Amplitude
    {
        get { return amplitude; }
        set { amplitude = value; }
    }

    public Coupling InputCoupling
    {
        get { return inputCoupling; }
        set { inputCoupling = value; }
    }

    public float TriggerLevel
    {
        get { return triggerLevel; }
        set { triggerLevel = value; }
    }

    public float Delay
    {
        get { return delay; }
        set { delay = value; }
    }

    public ulong Decimation
    {
        get { return decimation; }
        set { decimation = value; }
    }

    public ulong FirstSample
    {
        get { return firstSample; }
        set { firstSample = value; }
    }

    /// <summary>
    /// Leaves waveform, range, scale, limits, codes, decimation, first sample and the other
    /// settings as they were, so a caller needing those cleared must set them itself.
    /// </summary>
    public void Reset()
    {
        IsCapturing = false;
        offset = 0.0f;
        Position = 0;
    }

    /// <summary>
    /// With GetEndIndex this gives the sample window from FirstSample up to Position, each narrowed
    /// from ulong to int by an explicit cast.
    /// </summary>
    public int GetStartIndex()
    {
        return (int)FirstSample;
    }

    public int GetEndIndex()
    {
        return (int)Position;
    }

    /// <summary>
    /// Calls through sampleSeries, so a generator must be assigned before the first read; the index
    /// is passed on unchanged.
    /// </summary>
    public float ReadSample(ulong index)
    {
        return sampleSeries.GetTableValue(index);
    }
}
