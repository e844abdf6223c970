/*
 * Keeps one channel's configuration, state, range and sample offset, and hides the channel's
 * number and range index while it is disabled. Within this class, Configure is the only place the
 * stored config, range and offset change, and Disable only switches the state. The nested
 * TriggerSettings holds capture parameters fixed at construction. It also holds two levels and an
 * armed flag that callers update through setters.
 */
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class ChannelTrigger
{
    private L.ChannelConfig config;

    private L.ChannelState state;

    private L.RangeSetting range;

    /// <summary>
    /// Added by SignalGenerator.StreamSamples to every streamed sample index, which shifts this
    /// channel's signal against the others.
    /// </summary>
    private uint sampleOffset;

    private TriggerSettings settings;

    public TriggerSettings GetTriggerSettings()
    {
        return this.settings;
    }

    public void SetTriggerSettings(TriggerSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// A disabled channel reports Channel.None rather than its stored channel, so callers cannot
    /// tell which channel it was configured for.
    /// </summary>
    public L.Channel GetChannel()
    {
        L.Channel result;
        if (this.state != L.ChannelState.Disabled)
        {
            result = this.config.Channel;
        }
        else
        {
            result = L.Channel.None;
        }
        return result;
    }

    /// <summary>
    /// Reports 0 for a disabled channel. GetRange and GetMode, by contrast, return the stored
    /// values whatever the state.
    /// </summary>
    public short GetRangeIndex()
    {
        short result;
        if (this.state != L.ChannelState.Disabled)
        {
            result = this.config.RangeIndex;
        }
        else
        {
            result = 0;
        }
        return result;
    }

    public L.RangeSetting GetRange()
    {
        return this.range;
    }

    public L.ChannelMode GetMode()
    {
        return this.config.Mode;
    }

    public uint GetSampleOffset()
    {
        return this.sampleOffset;
    }

    public bool IsEnabled()
    {
        return this.state != L.ChannelState.Disabled;
    }

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode Configure(L.ChannelConfig config, L.ChannelState state, L.RangeSetting range, uint sampleOffset)
    {
        // The state is stored first so that IsEnabled sees the new value. When the new state is
        // Disabled, the previous config, range and offset are kept and are still returned by
        // GetMode and GetRange. The call always reports VELBEBEX_OK.
        this.state = state;
        if (this.IsEnabled())
        {
            this.config = config;
            this.range = range;
            this.sampleOffset = sampleOffset;
        }
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK;
    }

    public void Disable()
    {
        this.state = L.ChannelState.Disabled;
    }

    public class TriggerSettings
    {
        private readonly double offsetTime;

        private readonly double sampleRateHz;

        private readonly uint triggerSample;

        private readonly short thresholdMajor;

        private readonly ushort hysteresisMajor;

        private readonly short thresholdMinor;

        private readonly ushort hysteresisMinor;

        private short previousLevel;

        /// <summary>
        /// previousLevel and armed are left at their defaults, 0 and false, until their setters
        /// run.
        /// </summary>
        private short currentLevel = 0;

        private bool armed;

        public TriggerSettings(double offsetTime, double sampleRateHz, uint triggerSample, short thresholdMajor, ushort hysteresisMajor, short thresholdMinor, ushort hysteresisMinor)
        {
            this.offsetTime = offsetTime;
            this.sampleRateHz = sampleRateHz;
            this.triggerSample = triggerSample;
            this.thresholdMajor = thresholdMajor;
            this.thresholdMinor = thresholdMinor;
            this.hysteresisMinor = hysteresisMinor;
            this.hysteresisMajor = hysteresisMajor;
        }

        public double GetOffsetTime()
        {
            return this.offsetTime;
        }

        public double GetSampleRateHz()
        {
            return this.sampleRateHz;
        }

        public uint GetTriggerSample()
        {
            return this.triggerSample;
        }

        public short GetThresholdMajor()
        {
            return this.thresholdMajor;
        }

        public ushort GetHysteresisMajor()
        {
            return this.hysteresisMajor;
        }

        public short GetThresholdMinor()
        {
            return this.thresholdMinor;
        }

        public ushort GetHysteresisMinor()
        {
            return this.hysteresisMinor;
        }

        public bool IsTimeWindowUsed()
        {
            // Any nonzero offset, negative included, counts as using the time window.
            return this.offsetTime != 0;
        }

        public int GetTimeWindowSize()
        {
            // Truncates toward zero: an offset of 0.5 at 1000.0 Hz gives 500, and 0.0015 at 1000.0
            // gives 1.
            return (int)(this.offsetTime * this.sampleRateHz);
        }

        public int GetSegmentSize()
        {
            // The unsigned trigger sample is cast to int, so values above int.MaxValue wrap to
            // negative numbers in an unchecked context.
            return (int)this.triggerSample;
        }

        public short GetCurrentLevel()
        {
            return this.currentLevel;
        }

        public void SetCurrentLevel(short level)
        {
            this.currentLevel = level;
        }

        public bool IsArmed()
        {
            return this.armed;
        }

        public void SetArmed(bool armed)
        {
            this.armed = armed;
        }

        public short GetPreviousLevel()
        {
            return this.previousLevel;
        }

        public void SetPreviousLevel(short level)
        {
            this.previousLevel = level;
        }
    }
}
