/*
 * Captures a run of consecutive memory segments for one device and reads them back afterwards.
 * StartSampling keeps only the enabled channels, configures the segments the run will fill and
 * starts two thread-pool workers. Acquire fills each segment through every channel's generator.
 * ActivateAutoTrigger waits out the estimated run time, applies the auto-trigger timeout and then
 * reports through the ready callback. Stop and that timeout both end the run through Autostop,
 * which acts only once per start. GetValues points each channel at a segment's buffers, runs every
 * channel's Configure in parallel on the thread pool and afterwards puts the caller's buffers
 * back.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Velbebex.Common.DalDefinitions;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

internal partial class BlockCapture : ISamplingDriver
{
    /// <summary>
    /// Owns the segment layout; a read looks segments up through SetActiveSegment, which also
    /// changes which segment is active, while a capture looks them up through the indexer.
    /// </summary>
    private readonly SegmentBuffer _memoryController;
    /// <summary>
    /// Every channel passed in. StartSampling narrows _selectedChannels to the enabled ones; before
    /// the first start all of them are selected.
    /// </summary>
    private readonly ChannelData[] _allChannels;
    private readonly short _id;
    /// <summary>
    /// Auto-reset handles, index-matched with _selectedChannels, that Acquire hands to the
    /// generators and waits on for every segment.
    /// </summary>
    private EventWaitHandle[] _samplesCollectDone;
    private TriggerController _triggerController;
    /// <summary>
    /// Manual-reset handle set when Acquire returns. Stop and ActivateAutoTrigger both wait on it,
    /// and it stays null until the first StartSampling.
    /// </summary>
    private EventWaitHandle _streamingCompleted;
    private EventWaitHandle _activateAutoTriggerHandle;
    /// <summary>
    /// True only after Stop, which makes the ready callback report VELBEBEX_CANCELLED instead of
    /// VELBEBEX_OK.
    /// </summary>
    private bool _autoStopped;
    /// <summary>
    /// Read without a lock by both workers, and written by StartSampling and under _finishLock by
    /// Autostop, hence volatile.
    /// </summary>
    private volatile bool _acquisitionHasFinished;
    private ChannelData[] _selectedChannels;
    /// <summary>
    /// Estimated run length that ActivateAutoTrigger adds to a nanosecond clock to get the time
    /// before which it only yields.
    /// </summary>
    private double _timeIndisposed;
    /// <summary>
    /// WaitOne timeout used in ActivateAutoTrigger. A value of 0 polls during the run; -1 is an
    /// infinite wait, set after Autostop so the loop blocks until Acquire ends.
    /// </summary>
    private int _currentMilliSecondDelay;
    private uint _autoTriggerTime;
    private bool _isReady;
    private L.ReadyBlockCallback _readyBlock;
    private IntPtr _parameter;
    /// <summary>
    /// Segments per run; StartSampling rejects values outside 1 to SegmentCount.
    /// </summary>
    private uint _segmentCount;
    private uint _capturesCompleted;
    private float _timeInterval;
    private uint _preTriggerSamples;
    private uint _postTriggerSamples;
    /// <summary>
    /// Divisor in the time estimates. It must be nonzero before StartSampling, since the first
    /// estimate divides a long by it.
    /// </summary>
    private short _channels;
    private uint _triggerDelayCount;
    /// <summary>
    /// Passed to ChannelData.Configure as its interval, from which the grouping factor is derived.
    /// </summary>
    private uint _samplesUnitFactorMode;
    private L.AcquisitionMode _downSampleMode;
    private L.RangeSetting _channelRange;
    private bool _autoStop;
    /// <summary>
    /// Makes Autostop's check-and-set of _acquisitionHasFinished atomic between Stop and the
    /// auto-trigger worker.
    /// </summary>
    private readonly object _finishLock = new object();
    private readonly object _isReadyTimerLock = new object();

    /// <summary>
    /// Starts with every channel selected, one segment per run and no ready callback.
    /// </summary>
    public BlockCapture(SegmentBuffer memoryController, ChannelData[] channels, short id)
    {
        _memoryController = memoryController;
        _id = id;
        _allChannels = channels;
        _selectedChannels = _allChannels;
        _segmentCount = 1;
        _parameter = IntPtr.Zero;
        _readyBlock = null;
    }

    /// <summary>
    /// Reads nCaptures segments in turn from segmentIndex, wrapping at the buffer's segment count:
    /// with 4 segments, segmentIndex 3 and nCaptures 3 it reads 3, 0 and 1. nSamples only shrinks
    /// across captures, because each read lowers it to the smallest channel count. overflow is
    /// indexed by segment number, so it needs an entry for every segment read. Each read goes
    /// through SetActiveSegment, which leaves the active segment at the last one read.
    /// </summary>
    public StandardDriverStatusCode GetValues(uint startIndex, ref uint nSamples, uint segmentIndex, short[] overflow, uint nCaptures)
    {
        StandardDriverStatusCode result = StandardDriverStatusCode.VELBEBEX_OK;

        uint captureNumber = 0;

        // Hold the pairs each channel had before this call, per mode, indexed by channel number,
        // which must therefore be below 4.
        short[][][] oldData = new short[4][][];
        short[][][] oldData1 = new short[oldData.Length][][];
        short[][][] oldData2 = new short[oldData.Length][][];
        short[][][] oldData3 = new short[oldData.Length][][];
        // SwapBuffers returns the pair it replaces, so this pass saves the caller's pairs while
        // installing segmentIndex's. The capture loop swaps again and discards what it gets back.
        foreach (ChannelData channel in _selectedChannels)
        {
            oldData[(int)channel.GetNumber()] = channel.SwapBuffers(L.AcquisitionMode.Aggregate, _memoryController.SetActiveSegment(segmentIndex).GetBuffers(channel.GetNumber(), L.AcquisitionMode.Aggregate));
            oldData1[(int)channel.GetNumber()] = channel.SwapBuffers(L.AcquisitionMode.Decimate, _memoryController.SetActiveSegment(segmentIndex).GetBuffers(channel.GetNumber(), L.AcquisitionMode.Decimate));
            oldData2[(int)channel.GetNumber()] = channel.SwapBuffers(L.AcquisitionMode.Average, _memoryController.SetActiveSegment(segmentIndex).GetBuffers(channel.GetNumber(), L.AcquisitionMode.Average));
            oldData3[(int)channel.GetNumber()] = channel.SwapBuffers(L.AcquisitionMode.Distribution, _memoryController.SetActiveSegment(segmentIndex).GetBuffers(channel.GetNumber(), L.AcquisitionMode.Distribution));
        }

        while ((result == StandardDriverStatusCode.VELBEBEX_OK) &&
               (captureNumber < nCaptures))
        {
            // Select segment to read
            uint index = (segmentIndex + captureNumber) % _memoryController.SegmentCount;

            Segment capture = _memoryController.SetActiveSegment(index);

            foreach (ChannelData channel in _selectedChannels)
            {
                // Installing the segment's own pairs makes the inner GetValues write into that
                // segment's storage rather than into the caller's arrays.
                channel.SwapBuffers(L.AcquisitionMode.Aggregate, capture.GetBuffers(channel.GetNumber(), L.AcquisitionMode.Aggregate));
                channel.SwapBuffers(L.AcquisitionMode.Decimate, capture.GetBuffers(channel.GetNumber(), L.AcquisitionMode.Decimate));
                channel.SwapBuffers(L.AcquisitionMode.Average, capture.GetBuffers(channel.GetNumber(), L.AcquisitionMode.Average));
                channel.SwapBuffers(L.AcquisitionMode.Distribution, capture.GetBuffers(channel.GetNumber(), L.AcquisitionMode.Distribution));
            }
            result = GetValues(startIndex, ref nSamples, index, out overflow[index]);

            captureNumber++;
        }

        // Puts the saved pairs back so that later SetBuffers calls fill the caller's arrays again
        // rather than the last segment's.
        foreach (ChannelData channel in _selectedChannels)
        {
            channel.SwapBuffers(L.AcquisitionMode.Aggregate, oldData[(int)channel.GetNumber()]);
            channel.SwapBuffers(L.AcquisitionMode.Decimate, oldData1[(int)channel.GetNumber()]);
            channel.SwapBuffers(L.AcquisitionMode.Average, oldData2[(int)channel.GetNumber()]);
            channel.SwapBuffers(L.AcquisitionMode.Distribution, oldData3[(int)channel.GetNumber()]);
        }

        return result;
    }

    /// <summary>
    /// Reads one segment. Every selected channel is pointed at its state in the segment, given a
    /// completion handle and configured on a thread-pool worker, and the call blocks until the
    /// enabled ones finish. The result ORs all channels' overflow bits and lowers nSamples to the
    /// smallest capture count: 1000 requested with counts 800 and 950 gives 800.
    /// </summary>
    public StandardDriverStatusCode GetValues(uint startIndex, ref uint nSamples, uint segmentIndex, out short overflow)
    {
        overflow = 0;

        // The last channel that is enabled, still capturing in its current window and displayed in
        // this segment wins. With none, each channel keeps its own sample series.
        ChannelData masterChannel = null;
        // search masterChannel
        foreach (ChannelData channel in _selectedChannels)
        {
            if ((channel.IsEnabled()) &&
                (channel.GetSampleWindow().IsCapturing) &&
                _memoryController.SetActiveSegment(segmentIndex)[channel.GetNumber()].IsDisplayed)
            {
                masterChannel = channel;
            }
        }

        EventWaitHandle[] samplesCollectDone = new EventWaitHandle[_selectedChannels.Length];
        // An anonymous method cannot capture a ref parameter, so the requested count is copied for
        // the callbacks.
        UInt32 samplesToCollect = nSamples;

        int index = 0;
        foreach (ChannelData channel in _selectedChannels)
        {
            // Disabled channels start signalled so that WaitAll does not depend on them.
            samplesCollectDone[index] = new EventWaitHandle(!channel.IsEnabled(), EventResetMode.ManualReset);
            channel.SetSampleWindow(_memoryController.SetActiveSegment(segmentIndex)[channel.GetNumber()]);
            if ((masterChannel != null) && (channel != masterChannel))
            {
                // Other channels read the master's sample series, so all of them draw from one
                // source in this segment.
                channel.GetSampleWindow().SampleSeries = _memoryController.SetActiveSegment(segmentIndex)[masterChannel.GetNumber()].SampleSeries;
            }

            // Must come before the queued Configure, which sets this handle when it finishes.
            channel.SetCompletionHandle(samplesCollectDone[index]);

            WaitCallback callback = delegate(object info)
            {
                ChannelData c = (ChannelData)info;

                c.Configure(startIndex, samplesToCollect, this._samplesUnitFactorMode, this._downSampleMode);
            };

            ThreadPool.QueueUserWorkItem(callback, channel);
            index++;
        }

        // WaitAll limits how many handles it accepts, which caps how many channels this path can
        // serve, and takes none when no channel is enabled.
        if (samplesCollectDone.Length > 0)
        {
            WaitHandle.WaitAll(samplesCollectDone);
        }
        foreach (ChannelData channel in _selectedChannels)
        {
            // Only a handle WaitAll waited for is released: a disabled channel's Configure may
            // still be running and signal its handle.
            if (channel.IsEnabled())
            {
                channel.GetCompletionHandle().Dispose();
            }
            overflow = (short)(overflow | channel.GetOverflow());
            nSamples = Math.Min(nSamples, channel.GetCaptureCount());
        }

        return StandardDriverStatusCode.VELBEBEX_OK;
    }

    /// <summary>
    /// Marks the run cancelled and ends it through Autostop, which clears IsDisplayed on each
    /// channel's window. It then blocks until Acquire has returned; before any start there is no
    /// handle to wait on.
    /// </summary>
    public StandardDriverStatusCode Stop()
    {
        _autoStopped = true;
        Autostop(_autoStopped);
        if (_streamingCompleted != null)
        {
            _streamingCompleted.WaitOne();
        }
        return StandardDriverStatusCode.VELBEBEX_OK;
    }

    /// <summary>
    /// Returns once both workers have started, not when the capture ends; completion shows through
    /// Ready and the ready callback. On a bad segment count it returns VELBEBEX_NOT_ENOUGH_SEGMENTS
    /// with nothing changed and timeIndisposedMs at 0.
    /// </summary>
    public StandardDriverStatusCode StartSampling(TriggerController triggerController, out int timeIndisposedMs)
    {
        timeIndisposedMs = 0;
        if (_segmentCount < 1 || _segmentCount > this._memoryController.SegmentCount)
        {
            return StandardDriverStatusCode.VELBEBEX_NOT_ENOUGH_SEGMENTS;
        }
        // Make list of enabled channels
        List<ChannelData> enabledChanneList = new List<ChannelData>(_allChannels.Length);
        foreach (ChannelData channel in _allChannels)
        {
            if (channel.IsEnabled())
            {
                enabledChanneList.Add(channel);
            }
        }
        // From here on, Channels, Acquire and GetValues see only the enabled channels.
        _selectedChannels = enabledChanneList.ToArray();

        _capturesCompleted = 0;
        // Auto-reset handles, one for each enabled channel, are created fresh for every run, after
        // the last run's handles are released.
        if (_samplesCollectDone != null)
        {
            foreach (EventWaitHandle done in _samplesCollectDone)
            {
                done.Dispose();
            }
        }
        _samplesCollectDone = new EventWaitHandle[_selectedChannels.Length];

        for (int i = 0; i < _samplesCollectDone.Length; ++i)
        {
            _samplesCollectDone[i] = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        // Acquire recomputes this same wrap from ActiveSegment, so it fills the segments
        // configured here only while the active segment stays put; a GetValues call moves it. With
        // ActiveSegment 3, SegmentCount 4 and two segments per run, segments 3 and 0 are used.
        for (int i = 0; i < _segmentCount; i++)
        {
            uint index = (uint)((_memoryController.ActiveSegment + i) % _memoryController.SegmentCount);
            Segment capture = _memoryController[index];
            foreach (ChannelData channel in _selectedChannels)
            {
                capture.Configure(channel.GetNumber(), channel.IsEnabled(), _channelRange);
            }
        }


        UInt32 totalNumberOfSamples = PreTriggerSamples + PostTriggerSamples;
        // The samples term uses long integer division before the delay is added, so 1001 samples
        // over 2 channels count as 500. The unsigned 1000 times segment count minus 1 cannot wrap,
        // because the count was checked to be at least 1.
        _timeIndisposed = _timeInterval * ((long)_triggerDelayCount + (long)totalNumberOfSamples / _channels) * (float)_segmentCount + (float)(1000u * _segmentCount - 1u) + 0.5;
        // Leaves out the trigger delay and divides in float. For example, interval 1000, 1000
        // samples, one channel and one segment give 1000000 + 999 + 0.5, which is truncated to
        // 1000999 and divided down to 1.
        timeIndisposedMs = (int)(_timeInterval * (float)totalNumberOfSamples / _channels * (float)_segmentCount + (float)(1000u * _segmentCount - 1u) + 0.5) / 1000000;

        _isReady = false;
        // A fresh run is not cancelled, not finished, and polls with a zero wait.
        _autoStopped = false;
        _acquisitionHasFinished = false;
        _currentMilliSecondDelay = 0;
        
        _triggerController = triggerController;
        // Each worker signals this handle once it has started; the waits keep the two workers from
        // starting out of order. The last run's handles are released first.
        if (_streamingCompleted != null)
        {
            _activateAutoTriggerHandle.Dispose();
            _streamingCompleted.Dispose();
        }
        _activateAutoTriggerHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        _streamingCompleted = new EventWaitHandle(false, EventResetMode.ManualReset);

        // Start acquisition
        ThreadPool.QueueUserWorkItem(new WaitCallback(Acquire), _activateAutoTriggerHandle);
        _activateAutoTriggerHandle.WaitOne();

        // Activate autoTrigger
        ThreadPool.QueueUserWorkItem(new WaitCallback(ActivateAutoTrigger), _activateAutoTriggerHandle);
        // The handle is auto-reset, so the first wait consumed Acquire's signal and this one waits
        // for the auto-trigger worker's own signal.
        _activateAutoTriggerHandle.WaitOne();

        return StandardDriverStatusCode.VELBEBEX_OK;
    }

    /// <summary>
    /// Before the first start this is every channel; afterwards, only the enabled ones.
    /// </summary>
    public ChannelData[] Channels
    {
        get
        {
            return _selectedChannels;
        }
    }

    public uint AutoTriggerTime
    {
        set
        {
            _autoTriggerTime = value;
        }
    }

    /// <summary>
    /// Both accessors lock so that the auto-trigger worker's write is seen by callers polling for
    /// completion.
    /// </summary>
    public bool Ready
    {
        get
        {
            lock (_isReadyTimerLock)
            {
                return _isReady;
            }
        }
        set
        {
            lock (_isReadyTimerLock)
            {
                _isReady = value;
            }
        }
    }

    /// <summary>
    /// Block capture has no streaming read, so this always reports VELBEBEX_NOT_USED.
    /// </summary>
    public StandardDriverStatusCode LatestValues(L.ReadyStreamingCallback lpReady, IntPtr pParameter)
    {
        return StandardDriverStatusCode.VELBEBEX_NOT_USED;
    }

    /// <summary>
    /// Not validated here; StartSampling checks the count.
    /// </summary>
    public void SetSegmentCount(uint value)
    {
        _segmentCount = value;
    }

    public uint OverviewBufferSize
    {
        set
        {
        }
    }

    /// <summary>
    /// Incremented by the Acquire worker after each finished segment, and read without a lock.
    /// </summary>
    public uint CapturesCompleted
    {
        get
        {
            return _capturesCompleted;
        }
    }

    public float Interval
    {
        get
        {
            return _timeInterval;
        }
        set
        {
            _timeInterval = value;
        }
    }

    /// <summary>
    /// Applied to every configured segment at the next StartSampling.
    /// </summary>
    public void SetChannelRange(L.RangeSetting value)
    {
        _channelRange = value;
    }

    public uint PreTriggerSamples
    {
        get
        {
            return _preTriggerSamples;
        }
        set
        {
            _preTriggerSamples = value;
        }
    }

    public uint PostTriggerSamples
    {
        get
        {
            return _postTriggerSamples;
        }
        set
        {
            _postTriggerSamples = value;
        }
    }

    /// <summary>
    /// Passed back unchanged as the last argument of the ready callback.
    /// </summary>
    public IntPtr Parameter
    {
        set
        {
            _parameter = value;
        }
    }

    /// <summary>
    /// Called by the auto-trigger worker, on a thread-pool thread, at the end of each run; a null
    /// value skips it.
    /// </summary>
    public L.ReadyBlockCallback ReadyBlock
    {
        set
        {
            this._readyBlock = value;
        }
    }

    public L.ReadyStreamingCallback ReadyStreaming
    {
        set
        {
        }
    }

    /// <summary>
    /// Used only in the time estimate of StartSampling.
    /// </summary>
    public uint TriggerDelay
    {
        set
        {
            _triggerDelayCount = value;
        }
    }

    public short MemoryChannels
    {
        set
        {
            _channels = value;
        }
    }

    public bool AutoStop
    {
        set
        {
            _autoStop = value;
        }
    }

    /// <summary>
    /// downSample becomes the interval given to each channel's Configure in GetValues, and mode
    /// selects which reduced outputs are written.
    /// </summary>
    public void DownSamplingMode(uint downSample, L.AcquisitionMode mode)
    {
        _samplesUnitFactorMode = downSample;
        _downSampleMode = mode;
    }

    /// <summary>
    /// The unsigned sum wraps if the two counts together exceed uint.MaxValue.
    /// </summary>
    public StandardDriverStatusCode NoOfValues(out uint noOfValues)
    {
        noOfValues = _postTriggerSamples + _preTriggerSamples;
        return StandardDriverStatusCode.VELBEBEX_OK;
    }

    /// <summary>
    /// Ends the run once per start; later calls find _acquisitionHasFinished set and do nothing
    /// until StartSampling clears it. A value of true, from Stop, clears IsDisplayed on each
    /// current window; false, from the auto-trigger timeout, sets it. The -1 delay makes the
    /// auto-trigger worker block until Acquire returns.
    /// </summary>
    private void Autostop(bool value)
    {
        lock (_finishLock)
        {
            if (!_acquisitionHasFinished)
            {
                _acquisitionHasFinished = true;
                _currentMilliSecondDelay = -1;
                foreach (ChannelData channel in _selectedChannels)
                {
                    channel.GetSampleWindow().IsDisplayed = !value;
                }
            }
        }
    }

    /// <summary>
    /// Fills _segmentCount segments from the active one, wrapping, until the run finishes: each
    /// selected channel's generator captures into the segment's state for that channel.
    /// </summary>
    private void Acquire(object resetEvent)
    {
        EventWaitHandle doEvent = resetEvent as EventWaitHandle;
        if (doEvent != null)
        {
            // Lets StartSampling queue the auto-trigger worker.
            doEvent.Set();
        }

        // Checked only between segments, so Autostop ends the run after the segment in progress.
        for (uint i = 0; (i < _segmentCount) && !_acquisitionHasFinished; i++)
        {
            // Same wrap as in StartSampling, read again from ActiveSegment at run time.
            Segment capture = _memoryController[(_memoryController.ActiveSegment + i) % _memoryController.SegmentCount];
            for (int k = 0; k < _selectedChannels.Length; k++)
            {
                ChannelData channel = _selectedChannels[k];
                ChannelState window = capture[channel.GetNumber()];
                channel.SetSampleWindow(window);
                window.Range = channel.GetRange();
                // The generator gets the handle at index k, matching channel k; WaitAll below
                // needs it signalled before the next segment starts.
                channel.GetGenerator().Generate(channel.GetTrigger(), _triggerController, _samplesCollectDone[k], window, _timeInterval, 0);
            }
            if (_samplesCollectDone.Length > 0)
            {
                // Auto-reset handles re-arm once WaitAll returns, ready for the next segment.
                WaitHandle.WaitAll(_samplesCollectDone);
            }
            _capturesCompleted++;
        }
        // Releases Stop and lets the auto-trigger worker set Ready.
        _streamingCompleted.Set();
    }

    private void ActivateAutoTrigger(object resetEvent)
    {
        EventWaitHandle doEvent = resetEvent as EventWaitHandle;
        if (doEvent != null)
        {
            doEvent.Set();
        }

        DateTime now = DateTime.Now;
        // DateTime ticks are 100 ns, so multiplying by 100 gives nanoseconds; the deadline is now
        // plus the run estimate.
        double compareToTicks = _timeIndisposed + now.Ticks * 100d;
        long startTicks = now.Ticks;

        do
        {
            long snapShotTicks = DateTime.Now.Ticks;
            double quick = snapShotTicks * 100d;
            double runnedTicks = (snapShotTicks - startTicks) * 100d;
            // The auto-trigger time is multiplied by the segment count and 1e+06 and compared with
            // the elapsed nanoseconds. Once it is passed, Autostop(false) ends the run with status
            // OK, and repeated calls do nothing.
            if ((_autoTriggerTime != 0) && ((_autoTriggerTime * _segmentCount * 1e+06) < runnedTicks))
            {
                Autostop(false);
            }

            // Before the deadline of an unfinished run it only yields the thread. After that it
            // polls _streamingCompleted, or blocks on it once Autostop has set the delay to -1.
            if ((!_acquisitionHasFinished) && ((compareToTicks) > quick))
            {
                Thread.Sleep(0);
            }
            else if (_streamingCompleted.WaitOne(_currentMilliSecondDelay, false))
            {
                Ready = true;
            }
        } while (!Ready);

        if (_readyBlock != null)
        {
            // Reports VELBEBEX_CANCELLED only when Stop ended the run; an auto-trigger timeout
            // still reports VELBEBEX_OK.
            _readyBlock(DeviceCodes.GetHandle(_id), 
                _autoStopped ? StandardDriverStatusCode.VELBEBEX_CANCELLED : StandardDriverStatusCode.VELBEBEX_OK, 
                _parameter);
        }
    }
}
