/*
 * Simulates an acquisition driver. StartSampling selects the enabled channels, prepares their
 * windows in the active segment and starts SamplingLoop on its own thread. That loop writes one
 * sample at a time to each enabled channel and forces the trigger once the auto-trigger time
 * passes. LatestValues turns the wall-clock time since the last read into a number of samples,
 * reads them under the same lock and reports them through a callback. Stop, or an automatic stop,
 * runs ShutdownChannels, which records how many values the capture holds and clears busy.
 * NoOfValues and GetValues then serve that stored capture.
 */
using System;
using System.Threading;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

internal partial class SamplingDriver : ISamplingDriver
{
    private readonly SegmentBuffer segmentBuffer;

    private readonly ChannelData[] channels;

    private readonly short handle;

    private uint preTriggerSamples;

    private uint postTriggerSamples;

    private TriggerController triggerController;

    private uint downSampleRatio;

    private L.AcquisitionMode downSampleMode;

    private bool sampling;

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode Stop()
    {
        // Clearing sampling makes SamplingLoop leave its loop after the current pass. The wait
        // below spins with Sleep(0) until the thread has flushed its channels and exited.
        this.sampling = false;
        this.ShutdownChannels(true);
        if (this.samplingThread != null)
        {
            while (this.samplingThread.IsAlive)
            {
                Thread.Sleep(0);
            }
        }
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK;
    }

    private readonly object sampleLock = new object();

    private uint samplesGenerated;

    private uint overviewBufferSize;

    private ChannelData[] activeChannels;

    private DateTime lastRead;

    private bool autoStop;

    private bool busy;

    public SamplingDriver(SegmentBuffer memoryController, ChannelData[] channels, short id)
    {
        this.autoStop = false;
        this.channels = channels;
        // Until StartSampling runs, every channel counts as active.
        this.activeChannels = this.channels;
        this.segmentBuffer = memoryController;
        this.handle = id;
    }

    /// <summary>
    /// Prepares each enabled channel's window in the active segment and starts the sampling
    /// thread; the samples are then read through LatestValues.
    /// </summary>
    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode StartSampling(TriggerController triggerController, out int timeIndisposedMs)
    {
        timeIndisposedMs = 0;
        Segment segment = this.segmentBuffer[this.segmentBuffer.ActiveSegment];
        // Only channels enabled at this moment take part until the next StartSampling. Channels,
        // ShutdownChannels and both loops use this array.
        this.activeChannels = Array.FindAll(this.channels, channel => channel.IsEnabled());
        foreach (ChannelData channel in this.activeChannels)
        {
            segment.Configure(channel.GetNumber(), true, channel.GetRange());
            ChannelState window = segment[channel.GetNumber()];
            channel.SetSampleWindow(window);
            // GenerateDefault records the generator's settings in the window and converts the
            // signal's top and bottom into codes. The channel is then reset with the current
            // downsampling ratio, mode and overview size.
            channel.GetGenerator().GenerateDefault(channel.GetTrigger(), triggerController, window, this.interval, 0ul);
            channel.Reset(this.downSampleRatio, this.downSampleMode, this.overviewBufferSize);
        }
        this.triggerController = triggerController;
        // A capture waits for a trigger only when the controller has a handler. Otherwise it runs
        // for the pre-trigger plus post-trigger samples.
        this.waitForTrigger = triggerController.HasHandler();
        this.samplesGenerated = 0u;
        this.readIndex = 0u;
        this.valuesAvailable = 0u;
        // -1 marks that no trigger has happened yet. SamplingLoop sets it once, and LatestValues
        // compares readIndex against it.
        this.triggerIndex = -1L;
        this.triggerSampleIndex = 0u;
        this.wrappedTriggerIndex = 0u;
        this.triggerReached = false;
        this.triggerWrapped = false;
        this.stopped = false;
        this.shutDown = false;
        // busy stays true until ShutdownChannels runs, so NoOfValues and GetValues answer
        // VELBEBEX_BUSY during sampling. The thread is started only after every counter has been
        // reset.
        this.busy = true;
        this.sampling = true;
        this.lastRead = DateTime.Now;
        this.samplingThread = new Thread(this.SamplingLoop);
        this.samplingThread.Start();
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK;
    }

    public void ShutdownChannels(bool hide)
    {
        lock (this.shutdownLock)
        {
            // shutDown makes this run once per capture, whether it is reached from Stop or from an
            // automatic stop. StartSampling clears it again.
            if (!this.shutDown)
            {
                this.shutDown = true;
                foreach (ChannelData channel in this.activeChannels)
                {
                    channel.GetSampleWindow().IsDisplayed = !hide;
                }
                // After an automatic stop every generated sample counts. Otherwise only the raw
                // samples the reader consumed count: readIndex 250 at ratio 4 gives 1000.
                this.valuesAvailable = ((this.stopped) ? this.samplesGenerated : (this.readIndex * this.downSampleRatio));
                this.busy = false;
            }
        }
    }

    public uint AutoTriggerTime
    {
        set
        {
            this.autoTriggerTime = value;
        }
    }

    public bool Ready
    {
        get
        {
            // Becomes true once LatestValues has read at least one sample; assignments are
            // ignored.
            return this.readIndex != 0u;
        }
        set
        {
        }
    }

    public bool AutoStop
    {
        set
        {
            this.autoStop = value;
        }
    }

    public ChannelData[] Channels
    {
        get
        {
            return this.activeChannels;
        }
    }

    private bool triggerReached;

    private bool triggerWrapped;

    public void DownSamplingMode(uint downSample, L.AcquisitionMode mode)
    {
        this.downSampleRatio = downSample;
        this.downSampleMode = mode;
    }

    private uint readIndex;

    private uint valuesAvailable;

    /// <summary>
    /// triggerSampleIndex counts raw samples, while triggerIndex and readIndex count downsampled
    /// reads.
    /// </summary>
    private uint triggerSampleIndex;

    public uint OverviewBufferSize
    {
        set
        {
            this.overviewBufferSize = value;
        }
    }

    private bool waitForTrigger;

    private bool stopped;

    private float interval;

    private L.ReadyStreamingCallback readyStreaming;

    private nint parameter;

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode LatestValues(L.ReadyStreamingCallback lpReady, nint pParameter)
    {
        // After a stop, now equals lastRead, so elapsed time and pending reads are zero and the
        // call only reports what is left.
        DateTime now = DateTime.Now;
        if (this.stopped)
        {
            now = this.lastRead;
        }
        long elapsed = (now - this.lastRead).Ticks * 100L;
        // Ticks are 100 ns, so elapsed is in nanoseconds and interval is in nanoseconds per
        // sample. For example, 1 ms elapsed at 1000 ns and ratio 4 gives 1,000,000 / 1000 / 4 =
        // 250 reads.
        uint pending = (uint)((float)elapsed / this.interval) / this.downSampleRatio;
        short overflow = 0;
        uint startIndex = 0u;
        uint count = 0u;
        bool wrapped = false;
        // startIndex and the full flag are taken from the last enabled channel, and ResetFull runs
        // on each enabled channel after its flag is read.
        foreach (ChannelData channel in this.activeChannels)
        {
            if (channel.IsEnabled())
            {
                wrapped = channel.IsFull();
                channel.ResetFull();
                startIndex = channel.GetSamplesCollected();
            }
        }
        bool triggered = false;
        uint triggerAt = 0u;
        bool failed = false;
        for (uint index = 0u; index < pending; index += 1u)
        {
            lock (this.sampleLock)
            {
                foreach (ChannelData channel in this.activeChannels)
                {
                    if (channel.IsEnabled())
                    {
                        // A failed read ends the batch before readIndex advances, so the next call
                        // retries the same position.
                        if (!channel.ReadSample(this.readIndex, ref overflow))
                        {
                            failed = true;
                        }
                        // The trigger is reported once, at its position relative to this batch's
                        // startIndex.
                        if (!this.triggerReached && (long)this.readIndex == this.triggerIndex)
                        {
                            this.triggerReached = true;
                            triggerAt = channel.GetSamplesCollected() - startIndex;
                            triggered = true;
                        }
                    }
                }
            }
            if (failed)
            {
                break;
            }
            this.readIndex += 1u;
            count += 1u;
            // Free-running, the batch stops once pre plus post samples have been read: pre 100,
            // post 400 and ratio 1 stop at readIndex 500. With a trigger, it stops once post
            // samples beyond the trigger sample have been read.
            if ((!this.waitForTrigger && this.readIndex * this.downSampleRatio >= this.preTriggerSamples + this.postTriggerSamples) || (this.waitForTrigger && this.triggerReached && this.readIndex * this.downSampleRatio - this.triggerSampleIndex >= this.postTriggerSamples))
            {
                break;
            }
        }
        foreach (ChannelData channel in this.activeChannels)
        {
            if (channel.IsEnabled())
            {
                // Only the first enabled channel sets count. If IsFull is true after the reads,
                // count runs to the buffer end, and a trigger past that end is kept as a wrapped
                // position: maximum 1000, startIndex 900 and triggerAt 150 give
                // wrappedTriggerIndex 50.
                if (channel.IsFull())
                {
                    count = channel.GetMaxTotalNumberOfSamples() - startIndex;
                    if (triggered && startIndex + triggerAt > channel.GetMaxTotalNumberOfSamples())
                    {
                        this.triggerWrapped = true;
                        this.wrappedTriggerIndex = (triggerAt + startIndex) % channel.GetMaxTotalNumberOfSamples();
                        triggered = false;
                    }
                }
                else
                {
                    count = channel.GetSamplesCollected() - (wrapped ? 0u : startIndex);
                }
                break;
            }
        }
        // In the call that stored it, 50 is below startIndex 900, so the wrapped trigger is
        // reported in a later call whose startIndex is not above it.
        if (this.triggerWrapped && this.wrappedTriggerIndex >= startIndex)
        {
            triggered = true;
            triggerAt = this.wrappedTriggerIndex - startIndex;
            this.triggerWrapped = false;
        }
        // lastRead advances only by the time of the samples delivered, so any undelivered time
        // carries into the next call. For example, 250 reads at ratio 4 and 1000 ns advance it by
        // 10,000 ticks.
        long ticks = (long)((float)(count * this.downSampleRatio) * this.interval / 100f);
        this.lastRead = this.lastRead.AddTicks(ticks);
        double collected;
        // collected measures progress toward pre plus post samples. While waiting for a trigger it
        // is capped at the pre-trigger count; after the trigger it is the samples since the
        // trigger plus that count.
        if (!this.waitForTrigger)
        {
            collected = (double)(this.readIndex * this.downSampleRatio);
        }
        else if (this.triggerReached)
        {
            collected = (double)(this.readIndex * this.downSampleRatio - this.triggerSampleIndex);
            collected += this.preTriggerSamples;
        }
        else
        {
            collected = Math.Min(this.readIndex * this.downSampleRatio, this.preTriggerSamples);
        }
        if (!this.stopped)
        {
            // stopped is set before Stop runs, so ShutdownChannels counts every generated sample.
            this.stopped = (this.autoStop && collected >= (this.postTriggerSamples + this.preTriggerSamples));
            if (this.stopped)
            {
                this.Stop();
            }
        }
        // The start index is reported as 0 after a wrap, and the trigger and stop flags are passed
        // as 0 or 1.
        lpReady(DeviceCodes.GetHandle(this.handle), (int)count, wrapped ? 0u : startIndex, overflow, triggerAt, Convert.ToInt16(triggered), Convert.ToInt16(this.stopped), pParameter);
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK;
    }

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode NoOfValues(out uint noOfValues)
    {
        noOfValues = 0u;
        // Returns BUSY until ShutdownChannels has run for this capture.
        if (this.busy)
        {
            return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_BUSY;
        }
        if (this.valuesAvailable == 0u)
        {
            return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_NO_SAMPLES_AVAILABLE;
        }
        noOfValues = this.valuesAvailable;
        // While a triggered capture is still running, at most the pre-trigger count is reported
        // before the trigger. After the trigger, it is the pre-trigger count plus everything after
        // the trigger sample.
        if (this.waitForTrigger && !this.stopped)
        {
            if (!this.triggerReached)
            {
                noOfValues = Math.Min(noOfValues, this.preTriggerSamples);
            }
            else
            {
                noOfValues = this.preTriggerSamples + this.valuesAvailable - this.triggerSampleIndex;
            }
        }
        // For example, valuesAvailable 5000, trigger at 4000, pre 1000 and post 2000 give 1000 +
        // 5000 - 4000 = 2000, which is under the 3000 cap.
        noOfValues = Math.Min(noOfValues, (this.postTriggerSamples + (this.preTriggerSamples)));
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK;
    }

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode GetValues(uint startIndex, ref uint noOfSamples, uint segmentIndex, out short overflow)
    {
        overflow = 0;
        uint available;
        Velbebex.Common.DalDefinitions.StandardDriverStatusCode status = this.NoOfValues(out available);
        if (status == Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK)
        {
            // The range runs from startIndex; noOfSamples becomes the number of values each buffer
            // received.
            uint end = (uint)Math.Min((ulong)startIndex + noOfSamples, available);
            // The end above is summed in ulong, so a large start plus count cannot wrap before the
            // cap. noOfSamples is cleared so that an empty range reports 0.
            noOfSamples = 0u;
            // A ratio of 0 is raised to 1 here, and the new value holds for later reads as well.
            if (this.downSampleRatio == 0u)
            {
                this.downSampleRatio += 1u;
            }
            foreach (ChannelData channel in this.activeChannels)
            {
                if (channel.IsEnabled())
                {
                    channel.Reset(this.downSampleRatio, this.downSampleMode, uint.MaxValue);
                }
            }
            // first maps index 0 into the raw sample stream. By default it keeps the last pre plus
            // post samples, so valuesAvailable 5000 with 3000 to keep starts at 2000. A running
            // triggered capture instead takes the available values from the end, and negative
            // results become 0.
            long first = (long)this.valuesAvailable - (long)(this.preTriggerSamples + this.postTriggerSamples);
            if (this.waitForTrigger && !this.stopped)
            {
                first = (long)this.valuesAvailable - (long)available;
            }
            first = Math.Max(first, 0L);
            for (uint index = startIndex; index < end; index += 1u)
            {
                foreach (ChannelData channel in this.activeChannels)
                {
                    if (channel.IsEnabled())
                    {
                        channel.ProcessSample((uint)(first + (long)index), ref overflow);
                        // noOfSamples ends as the last enabled channel's collected count.
                        noOfSamples = channel.GetSamplesCollected();
                    }
                }
            }
            // The stored callback and parameter are used here. They report all available values
            // from index 0, with no trigger and the stop flag set.
            this.readyStreaming(DeviceCodes.GetHandle(this.handle), (int)available, 0u, overflow, 0u, Convert.ToInt16(false), Convert.ToInt16(true), this.parameter);
        }
        return status;
    }

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode GetValues(uint startIndex, ref uint nSamples, uint segmentIndex, short[] overflow, uint nCaptures)
    {
        nSamples = 0u;
        // Multi-capture reads return no samples.
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_NOT_USED;
    }

    public uint PreTriggerSamples
    {
        get
        {
            return this.preTriggerSamples;
        }
        set
        {
            this.preTriggerSamples = value;
        }
    }

    public uint PostTriggerSamples
    {
        get
        {
            return this.postTriggerSamples;
        }
        set
        {
            this.postTriggerSamples = value;
        }
    }

    public nint Parameter
    {
        set
        {
            this.parameter = value;
        }
    }

    public L.ReadyBlockCallback ReadyBlock
    {
        set
        {
        }
    }

    public L.ReadyStreamingCallback ReadyStreaming
    {
        set
        {
            this.readyStreaming = value;
        }
    }

    private uint wrappedTriggerIndex;

    private long triggerIndex;

    private uint autoTriggerTime;

    private Thread samplingThread;

    private readonly object shutdownLock = new object();

    private volatile bool shutDown;

    private short memoryChannels;

    private uint triggerDelay;

    public uint TriggerDelay
    {
        set
        {
            this.triggerDelay = value;
        }
    }

    public short MemoryChannels
    {
        set
        {
            this.memoryChannels = value;
        }
    }

    public uint CapturesCompleted
    {
        get
        {
            // One capture is always reported.
            return 1u;
        }
    }

    public float Interval
    {
        get
        {
            return this.interval;
        }
        set
        {
            this.interval = value;
        }
    }

    public Velbebex.Common.DalDefinitions.StandardDriverStatusCode CountAvailableValues(out uint count)
    {
        // Applies the same rules as NoOfValues to the same fields.
        count = 0u;
        if (this.busy)
        {
            return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_BUSY;
        }
        if (this.valuesAvailable == 0u)
        {
            return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_NO_SAMPLES_AVAILABLE;
        }
        count = this.valuesAvailable;
        if (this.waitForTrigger && !this.stopped)
        {
            if (!this.triggerReached)
            {
                count = Math.Min(count, this.preTriggerSamples);
            }
            else
            {
                count = this.preTriggerSamples + this.valuesAvailable - this.triggerSampleIndex;
            }
        }
        count = Math.Min(count, this.postTriggerSamples + this.preTriggerSamples);
        return Velbebex.Common.DalDefinitions.StandardDriverStatusCode.VELBEBEX_OK;
    }

    /// <summary>
    /// Sampling thread body. Every active channel must accept the sample before the counter
    /// advances; if one refuses, the loop yields and retries. The trigger is marked under the same
    /// lock, so LatestValues cannot read a sample before its trigger check.
    /// </summary>
    private void SamplingLoop(object state)
    {
        // total is fixed when the thread starts, so later changes to the trigger sample counts do
        // not move this exit point.
        uint total = this.preTriggerSamples + this.postTriggerSamples;
        while (this.sampling)
        {
            lock (this.sampleLock)
            {
                bool written = true;
                foreach (ChannelData channel in this.activeChannels)
                {
                    if (channel.IsEnabled())
                    {
                        // A channel refusing the sample stops the pass. The counter is not
                        // advanced, so the same sample index is offered again after the yield.
                        written = channel.TryWriteSample(this.samplesGenerated);
                        if (!written)
                        {
                            break;
                        }
                    }
                }
                if (!written)
                {
                    Thread.Sleep(0);
                    continue;
                }
                // autoTriggerTime is treated as milliseconds, since 1e6 / interval is samples per
                // millisecond. So 5 ms at 1000 ns with 100 pre-trigger samples forces the trigger
                // at sample 5100.
                if (this.triggerIndex == -1L && this.autoTriggerTime != 0u && this.autoTriggerTime * 1000000.0 / (double)this.interval + this.preTriggerSamples <= this.samplesGenerated)
                {
                    this.triggerController.SetForced(true);
                }
                if (this.triggerIndex == -1L && this.triggerController.IsForced())
                {
                    // triggerIndex is in downsampled reads to match readIndex: sample 5100 at
                    // ratio 4 gives 1275, while triggerSampleIndex keeps the raw 5100.
                    this.triggerIndex = this.samplesGenerated / this.downSampleRatio;
                    this.triggerSampleIndex = this.samplesGenerated;
                }
                this.samplesGenerated += 1u;
            }
            // With autoStop the thread ends by itself once enough samples exist. Without it, only
            // Stop ends the loop.
            if (this.autoStop && this.samplesGenerated >= total && (!this.waitForTrigger || (this.triggerIndex != -1L && this.waitForTrigger && this.samplesGenerated - this.triggerSampleIndex >= this.postTriggerSamples)))
            {
                break;
            }
            Thread.Sleep(0);
        }
        // Flushing runs on both exit paths, whether through Stop or through the autoStop break.
        foreach (ChannelData channel in this.activeChannels)
        {
            if (channel.IsEnabled())
            {
                channel.Flush();
            }
        }
    }
}
