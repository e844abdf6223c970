/*
 * Holds one channel's settings, output buffers and reduction state, and turns generator samples
 * into stored values. The constructor registers CalculateValue as the generator's converter and
 * CheckPopulateDoneWithLockIgnore as its sample writer. In the block path, Configure resets the
 * counters and streams samples from the generator. The writer folds them into groups and, at each
 * group's end, stores the converted minimum, maximum, first sample and average at the next output
 * index of the installed pairs. In the streaming path, Reset prepares the 100000-slot rings,
 * TryWriteSample fills them and ReadSample copies completed slots out, the two sharing slot
 * indices under _resultLocked.
 */
using System;
using System.Threading;
using Velbebex.Common.DalDefinitions;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class ChannelData
{
    private readonly SignalGenerator _generator;
    private readonly ChannelTrigger _trigger;
    private short _baseline;
    private L.RangeSetting _range;
    private bool _enabled;
    private short _negativeLimit;
    private short _positiveLimit;
    /// <summary>
    /// Buffer pairs per reduction mode. In the aggregate pair, slot 0 takes maxima and slot 1
    /// minima. Every write skips a null slot, and SwapBuffers can replace a whole pair.
    /// </summary>
    private short[][] _bufferOld;
    private short[][] _bufferOldAverage;
    private short[][] _bufferOldDecimate;
    private short[][] _bufferOldDistribution;
    private readonly L.Channel _number;
    private ChannelState _sampleWindow;
    private uint _sampleLimit;
    /// <summary>
    /// Output count cap. A block capture stops storing once _totalGeneratedSamples plus
    /// _samplesCollected reaches it; in streaming, it is where the destination index wraps.
    /// </summary>
    private uint _maxTotalNumberOfSamples;
    /// <summary>
    /// Added to every output index in the writers. Configure zeroes it before streaming and then
    /// sets it to the count StreamSamples returns.
    /// </summary>
    private uint _samplesCollected;
    /// <summary>
    /// Raw samples per stored value. It is used as a modulus, so it must be nonzero.
    /// </summary>
    private uint _downSampleFactor;
    private L.AcquisitionMode _downSampleFactorMode;
    /// <summary>
    /// Raw samples seen since the last reset; a group ends whenever this is a multiple of
    /// _downSampleFactor.
    /// </summary>
    private uint _numberOfCurrentSamples;
    /// <summary>
    /// Next output index in the block writers, and the next destination index in ReadSample.
    /// </summary>
    private uint _totalGeneratedSamples;
    private float _sampleSum;
    /// <summary>
    /// One bit per channel number, set by CalculateValue on overflow or underflow.
    /// </summary>
    private short _measurementOverflowFlags;
    /// <summary>
    /// Reset to the negative and positive limits respectively, so the first sample of a group
    /// replaces both.
    /// </summary>
    private float _maximum;
    private float _minimum;
    /// <summary>
    /// Holds the first sample of the current group for decimation.
    /// </summary>
    private float _samplesBufferDecimate;
    private long _streamSum;
    private short _streamMaximum;
    private short _streamMinimum;
    private short _streamDecimate;
    private bool _isFull;
    /// <summary>
    /// Streaming rings of 100000 slots each. _averageSlot is the slot being written,
    /// _averageBufferIndex the slot last read, and _streamedSamples the number of slots completed.
    /// </summary>
    private short[][] _aggregateRing;
    private short[] _averageRing;
    private short[] _decimateRing;
    /// <summary>
    /// Overflow bits per ring slot, cleared when the writer moves onto a slot.
    /// </summary>
    private short[] _overflowRing;
    private uint _averageSlot;
    private uint _streamedSamples;
    private uint _averageBufferIndex;
    private double _noise;
    private EventWaitHandle _populateDone;
    /// <summary>
    /// Stays true from a group's end until the next sample arrives, so the decimation step keeps
    /// only the first sample of each group.
    /// </summary>
    private bool _update = true;
    /// <summary>
    /// Guards the ring slot indices and aggregate slots shared by the writer and ReadSample.
    /// </summary>
    private readonly object _resultLocked = new object();
    private readonly Random _AverageOffsetValue = new Random();
    /// <summary>
    /// Full-scale value per range selection, indexed by the generator's range selection;
    /// CalculateValue clips and scales against it.
    /// </summary>
    private float[] _scaling = new float[] { 0.01F, 0.02F, 0.05F, 0.1F, 0.2F, 0.5F, 1F, 2F, 5F, 10F, 20F, 50F, 100F };
    
    /// <summary>
    /// Initialises only the enabled flag; generator, trigger, buffer pairs and rings stay null.
    /// </summary>
    public ChannelData()
    {
        SetEnabled(false);
    }

    /// <summary>
    /// Wires the generator to this channel's converter and writer, and starts the channel disabled
    /// with DC coupling and zero gain. It also creates empty buffer pairs and the streaming rings.
    /// </summary>
    public ChannelData(L.Channel channel, L.RangeSetting range)
    {
        this._averageBufferIndex = this._averageSlot = 0;
        this._noise = (((int)channel) + 1d + _AverageOffsetValue.NextDouble()) * 3E+17;
        _generator = new SignalGenerator();
        _generator.AddConverter(new SampleConverter(CalculateValue));
        _generator.AddSampleWriter(new SampleWriter(CheckPopulateDoneWithLockIgnore));
        _trigger = new ChannelTrigger();
        _number = channel;
        SetRange(range);
        SetEnabled(false);
        SetCoupling(Coupling.VELBEBEX_DC);
        SetSettingsValue(0f);
        // Two-slot pairs, empty until SetBuffers fills them.
        _bufferOld = new short[2][];
        _bufferOldAverage = new short[2][];
        _bufferOldDecimate = new short[2][];
        _bufferOldDistribution = new short[2][];
        // Nothing bounds a block capture beyond the installed buffers.
        _sampleLimit = uint.MaxValue;
        _aggregateRing = new short[][] { new short[100000], new short[100000] };
        _averageRing = new short[100000];
        _decimateRing = new short[100000];
        _overflowRing = new short[100000];
    }

    public SignalGenerator GetGenerator()
    {
        return this._generator;
    }

    public float GetSettingsValue()
    {
        return this._generator.GetGain();
    }

    public void SetSettingsValue(float value)
    {
        this._generator.SetGain(value);
    }

    public Coupling GetCoupling()
    {
        return this._generator.GetCoupling();
    }

    public void SetCoupling(Coupling value)
    {
        this._generator.SetCoupling(value);
    }

    public bool IsFull()
    {
        return this._isFull;
    }

    public void ResetFull()
    {
        _isFull = false;
    }

    public L.RangeSetting GetRange()
    {
        return this._range;
    }

    public void SetRange(L.RangeSetting value)
    {
        this._range = value;
    }

    public bool IsEnabled()
    {
        return this._enabled;
    }

    public void SetEnabled(bool enabled)
    {
        this._enabled = enabled;
    }

    public ChannelTrigger GetTrigger()
    {
        return _trigger;
    }

    public void SetNegativeLimit(short value)
    {
        this._negativeLimit = value;
    }

    public void SetPositiveLimit(short value)
    {
        this._positiveLimit = value;
    }

    public short GetBaseline()
    {
        return this._baseline;
    }

    public void SetBaseline(short value)
    {
        this._baseline = value;
    }

    public L.Channel GetNumber()
    {
        return this._number;
    }

    public ChannelState GetSampleWindow()
    {
        return this._sampleWindow;
    }

    public void SetSampleWindow(ChannelState sampleWindow)
    {
        this._sampleWindow = sampleWindow;
    }

    public uint GetSamplesCollected()
    {
        return this._totalGeneratedSamples;
    }

    public uint GetMaxTotalNumberOfSamples()
    {
        return this._maxTotalNumberOfSamples;
    }

    private float CalculateRange(int value)
    {
        return ((float)value / (float)(-this._negativeLimit)) * _scaling[(int)GetGenerator().GetRangeSelection()];
    }

    /// <summary>
    /// Converts a value in range units to a count. At or beyond plus or minus full scale, it
    /// returns the positive or negative limit and ORs this channel's bit into flagvalue (value 4
    /// for channel 2). Otherwise the count is floor(positiveLimit × value / scale): limit 32767,
    /// value 0.5 and scale 1 give 16383.
    /// </summary>
    private short CalculateValue(float newValue, ref short flagvalue)
    {
        if (newValue >= _scaling[(int)GetGenerator().GetRangeSelection()])
        {
            // "Overflow"
            flagvalue = (short)(flagvalue | (1 << (int)this.GetNumber()));
            return _positiveLimit;
        }
        if (newValue <= -_scaling[(int)GetGenerator().GetRangeSelection()])
        {
            // "Underflow"
            flagvalue = (short)(flagvalue | (1 << (int)this.GetNumber()));
            return _negativeLimit;
        }
        short adcCount = (short)Math.Floor((double)(_positiveLimit * newValue / _scaling[(int)GetGenerator().GetRangeSelection()]));
        // Clears the low bits below the baseline when it is a power of two: baseline 4 gives mask
        // ~3, turning 16383 into 16380, while baseline 1 keeps every bit.
        short mask = (short)~(GetBaseline() - 1);
        adcCount = (short)(adcCount & mask);
        return adcCount;
    }

    /// <summary>
    /// Block-path writer for values in range units. Once the stored count reaches
    /// _maxTotalNumberOfSamples, it returns false and changes nothing; otherwise it folds the
    /// sample into the current group and returns true. A group ends every _downSampleFactor
    /// samples, or early when stopAcquisition is set. Its outputs are converted by CalculateValue
    /// and stored at _totalGeneratedSamples plus _samplesCollected.
    /// </summary>
    private bool CheckPopulateDoneWithLockIgnore(float measurement, bool stopAcquisition)
    {
        if (this._totalGeneratedSamples + _samplesCollected >= _maxTotalNumberOfSamples)
        {
            return false;
        }
        else
        {
            _sampleSum += measurement;

            if ((_downSampleFactorMode == L.AcquisitionMode.None) || (
                (_downSampleFactorMode & L.AcquisitionMode.Aggregate) == L.AcquisitionMode.Aggregate))
            {
                _minimum = Math.Min(_minimum, measurement);
                _maximum = Math.Max(measurement, _maximum);
            }

            if (_update && ((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate))
            {
                if (_bufferOldDecimate[0] != null)
                {
                    _samplesBufferDecimate = measurement;
                }
                if (_bufferOldDecimate[1] != null)
                {
                    _samplesBufferDecimate = measurement;
                }
            }
            _numberOfCurrentSamples++;
            if ((stopAcquisition) || (_numberOfCurrentSamples % _downSampleFactor == 0))
            {
                // A group cut short by stopAcquisition is averaged over the samples it has: factor
                // 4 stopped after 6 samples divides by 2. Stopping exactly on a group boundary
                // keeps the full factor.
                uint divisor = (stopAcquisition && (_numberOfCurrentSamples % _downSampleFactor != 0)) ? _numberOfCurrentSamples % _downSampleFactor : _downSampleFactor;
                if (_bufferOld[1] != null)
                {
                    _bufferOld[1][this.GetSamplesCollected() + this._samplesCollected] = CalculateValue(this._minimum, ref this._measurementOverflowFlags);
                }
                if (_bufferOld[0] != null)
                {
                    _bufferOld[0][this.GetSamplesCollected() + this._samplesCollected] = CalculateValue(this._maximum, ref this._measurementOverflowFlags);
                }
                // Update decimated buffer
                if (((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate))
                {
                    if (_bufferOldDecimate[0] != null)
                    {
                        _bufferOldDecimate[0][this.GetSamplesCollected() + this._samplesCollected] = CalculateValue(_samplesBufferDecimate, ref this._measurementOverflowFlags);
                    }
                    if (_bufferOldDecimate[1] != null)
                    {
                        _bufferOldDecimate[1][this.GetSamplesCollected() + this._samplesCollected] = CalculateValue(_samplesBufferDecimate, ref this._measurementOverflowFlags);
                    }
                }
                // Clear measurement buffer
                this._minimum = _positiveLimit;
                this._maximum = _negativeLimit;
                if ((_downSampleFactorMode & L.AcquisitionMode.Average) == L.AcquisitionMode.Average)
                {
                    if (_bufferOldAverage[0] != null)
                    {
                        this._bufferOldAverage[0][this.GetSamplesCollected() + this._samplesCollected] = CalculateValue(_sampleSum / (float)divisor, ref this._measurementOverflowFlags);
                    }
                    if (_bufferOldAverage[1] != null)
                    {
                        this._bufferOldAverage[1][this.GetSamplesCollected() + this._samplesCollected] = CalculateValue(_sampleSum / (float)divisor, ref this._measurementOverflowFlags);
                    }
                }
                // Advances the output index and reopens decimation for the next group's first
                // sample.
                this._totalGeneratedSamples = this.GetSamplesCollected() + 1;
                _update = true;
                _sampleSum = 0f;
            }
            else
            {
                _update = false;
            }
        }
        return true;
    }

    /// <summary>
    /// Same grouping for values that are already counts. Results are stored by casting, without
    /// CalculateValue, overflow flags or early stopping, and averages always divide by the full
    /// factor.
    /// </summary>
    private void CheckPopulateDone(short measurement)
    {
        if (this._totalGeneratedSamples + _samplesCollected >= _maxTotalNumberOfSamples)
        {
            return;
        }
        _sampleSum += measurement;

        if ((_downSampleFactorMode == L.AcquisitionMode.None) || (
            (_downSampleFactorMode & L.AcquisitionMode.Aggregate) == L.AcquisitionMode.Aggregate))
        {
            _minimum = Math.Min(_minimum, (float)measurement);
            _maximum = Math.Max((float)measurement, _maximum);
        }

        if (_update && ((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate))
        {
            if (_bufferOldDecimate[0] != null)
            {
                _samplesBufferDecimate = measurement;
            }
            if (_bufferOldDecimate[1] != null)
            {
                _samplesBufferDecimate = measurement;
            }
        }
        _numberOfCurrentSamples++;
        if (_numberOfCurrentSamples % _downSampleFactor == 0)
        {
            if (_bufferOld[1] != null)
            {
                _bufferOld[1][this.GetSamplesCollected() + this._samplesCollected] = (short)this._minimum;
            }
            if (_bufferOld[0] != null)
            {
                _bufferOld[0][this.GetSamplesCollected() + this._samplesCollected] = (short)this._maximum;
            }
            // Update decimated buffer
            if (((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate))
            {
                if (_bufferOldDecimate[0] != null)
                {
                    _bufferOldDecimate[0][this.GetSamplesCollected() + this._samplesCollected] = (short)_samplesBufferDecimate;
                }
                if (_bufferOldDecimate[1] != null)
                {
                    _bufferOldDecimate[1][this.GetSamplesCollected() + this._samplesCollected] = (short)_samplesBufferDecimate;
                }
            }
            // Clear measurement buffer
            this._minimum = _positiveLimit;
            this._maximum = _negativeLimit;
            if ((_downSampleFactorMode & L.AcquisitionMode.Average) == L.AcquisitionMode.Average)
            {
                if (_bufferOldAverage[0] != null)
                {
                    this._bufferOldAverage[0][this.GetSamplesCollected() + this._samplesCollected] = (short)(_sampleSum / (float)_downSampleFactor);
                }
                if (_bufferOldAverage[1] != null)
                {
                    this._bufferOldAverage[1][this.GetSamplesCollected() + this._samplesCollected] = (short)(_sampleSum / (float)_downSampleFactor);
                }
            }
            this._totalGeneratedSamples = this.GetSamplesCollected() + 1;
            _update = true;
            _sampleSum = 0f;
            return;
        }
        _update = false;
    }

    /// <summary>
    /// Exchanges the whole pair for a mode and returns the previous one. None shares the aggregate
    /// pair, and any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public short[][] SwapBuffers(L.AcquisitionMode mode, short[][] buffer)
    {
        short[][] temp;

        switch (mode)
        {
            case L.AcquisitionMode.None:
            case L.AcquisitionMode.Aggregate:
                temp = _bufferOld;
                _bufferOld = buffer;
                return temp;
            case L.AcquisitionMode.Average:
                temp = _bufferOldAverage;
                _bufferOldAverage = buffer;
                return temp;
            case L.AcquisitionMode.Decimate:
                temp = _bufferOldDecimate;
                _bufferOldDecimate = buffer;
                return temp;
            case L.AcquisitionMode.Distribution:
                temp = _bufferOldDistribution;
                _bufferOldDistribution = buffer;
                return temp;
            default:
                throw new ArgumentOutOfRangeException("mode");
        }
    }

    /// <summary>
    /// Fills the two slots of the pair currently installed, so after a SwapBuffers the arrays land
    /// in the swapped-in pair. Any other mode value returns VELBEBEX_INVALID_PARAMETER.
    /// </summary>
    public StandardDriverStatusCode SetBuffers(short[] buffer1, short[] buffer2, L.AcquisitionMode sampleMode)
    {
        switch (sampleMode)
        {
            case L.AcquisitionMode.None:
            case L.AcquisitionMode.Aggregate:
                {
                    this._bufferOld[0] = buffer1;
                    this._bufferOld[1] = buffer2;
                }
                break;
            case L.AcquisitionMode.Average:
                {
                    this._bufferOldAverage[0] = buffer1;
                    this._bufferOldAverage[1] = buffer2;
                }
                break;
            case L.AcquisitionMode.Decimate:
                {
                    this._bufferOldDecimate[0] = buffer1;
                    this._bufferOldDecimate[1] = buffer2;
                }
                break;
            case L.AcquisitionMode.Distribution:
                {
                    this._bufferOldDistribution[0] = buffer1;
                    this._bufferOldDistribution[1] = buffer2;
                }
                break;
            default:
                return StandardDriverStatusCode.VELBEBEX_INVALID_PARAMETER;
        }
        return StandardDriverStatusCode.VELBEBEX_OK;
    }

    /// <summary>
    /// Runs one block read and then signals the completion handle, which must already be set. The
    /// requested count is clamped to both aggregate buffers' lengths: buffers of 500 and 800 with
    /// 1000 requested give 500.
    /// </summary>
    public void Configure(uint startIndex, uint samplesToCollect, uint interval, L.AcquisitionMode downSampleMode)
    {
        _measurementOverflowFlags = 0;
        if (_bufferOld[0] != null)
        {
            samplesToCollect = Math.Min((uint)this._bufferOld[0].Length, samplesToCollect);
        }

        if (_bufferOld[1] != null)
        {
            samplesToCollect = Math.Min((uint)this._bufferOld[1].Length, samplesToCollect);
        }
        if (interval == 0)
        {
            interval++;
        }

        // Raw samples to pull: the output count times the interval, in unsigned arithmetic, capped
        // by _sampleLimit.
        var maxTotalNumberOfSamples = Math.Min(samplesToCollect * interval, _sampleLimit);
        _generator.SetSource(_sampleWindow);
        // The cap counts stored outputs, not raw samples.
        _maxTotalNumberOfSamples = samplesToCollect;
        _samplesCollected = 0;

        uint temp = (uint)(interval * 0.01);
        // Set the downcounter for downsampling.
        if (temp == 0)
        {
            temp = 1;
        }
        // The interval is split into temp, interval/100 but at least 1, and a group size of
        // interval/temp. Interval 250 gives temp 2 and factor 125; 50 gives 1 and 50; 1000 gives
        // 10 and 100.
        _downSampleFactor = interval / temp;
        _downSampleFactorMode = downSampleMode;
        _numberOfCurrentSamples = 0;
        _update = true;
        _totalGeneratedSamples = 0;
        _sampleSum = 0f;
        _measurementOverflowFlags = 0;
        _minimum = _positiveLimit;
        _maximum = _negativeLimit;

        uint collect = maxTotalNumberOfSamples;
        // _samplesCollected is 0 here, so the start index is unchanged. The returned count becomes
        // _samplesCollected, which GetCaptureCount divides.
        _samplesCollected += _generator.StreamSamples((float)_trigger.GetTriggerSettings().GetThresholdMajor(), startIndex + _samplesCollected, collect, temp);
        this.GetCompletionHandle().Set();
    }

    /// <summary>
    /// Scales a time offset by the used segment or window size minus the window start, over the
    /// window length. Size 1000, start 200 and end 600 give 800/400, so 1.5 becomes 3. An empty
    /// window returns the offset truncated.
    /// </summary>
    public long ConvertTime(double timeOffsetFromTrigger)
    {
        // Get segment size
        int segmentUsedSize = _trigger.GetTriggerSettings().IsTimeWindowUsed() ? _trigger.GetTriggerSettings().GetTimeWindowSize() : _trigger.GetTriggerSettings().GetSegmentSize();
        int result = segmentUsedSize - _sampleWindow.GetStartIndex();
        int difference = _sampleWindow.GetEndIndex() - _sampleWindow.GetStartIndex();
        long offsetToNow = (long)timeOffsetFromTrigger;
        if (difference != 0)
        {
            offsetToNow = (long)(timeOffsetFromTrigger * ((double)result / (double)difference));
        }
        return offsetToNow;
    }

    public void ReattachHandlers()
    {
        GetGenerator().RemoveConverter(new SampleConverter(this.CalculateValue));
        _generator.AddSampleWriter(new SampleWriter(this.CheckPopulateDoneWithLockIgnore));
        GetGenerator().Stop();
    }

    /// <summary>
    /// Bits set since the last Configure or Reset, each of which clears them.
    /// </summary>
    public short GetOverflow()
    {
        return this._measurementOverflowFlags;
    }

    /// <summary>
    /// Stored values produced, rounding up a partial group: 1001 samples with factor 100 give 11.
    /// </summary>
    public uint GetCaptureCount()
    {
        return (uint)Math.Ceiling((double)_samplesCollected / (double)_downSampleFactor);
    }

    public EventWaitHandle GetCompletionHandle()
    {
        return _populateDone;
    }

    public void SetCompletionHandle(EventWaitHandle populateDone)
    {
        this._populateDone = populateDone;
    }

    /// <summary>
    /// Prepares the streaming path from the first ring slot, where the reader starts; the overflow
    /// ring must already exist.
    /// </summary>
    public void Reset(uint chunkSizeValue, L.AcquisitionMode mode, uint totalNumberOfSamples)
    {
        uint numberOfSamples = 0;
        if (_bufferOld[0] != null)
        {
            // The second buffer's clamp starts from this one, so both buffers bound the count.
            numberOfSamples = totalNumberOfSamples = Math.Min((uint)this._bufferOld[0].Length, totalNumberOfSamples);
        }
        if (_bufferOld[1] != null)
        {
            // Buffers of 500 and 300 with 1000 requested give 500, then 300. With neither buffer
            // installed, the cap stays 0.
            numberOfSamples = Math.Min((uint)this._bufferOld[1].Length, totalNumberOfSamples);
        }
        _maxTotalNumberOfSamples = numberOfSamples;
        // Group size for the streaming reducer; it must be nonzero.
        _downSampleFactor = chunkSizeValue;
        _downSampleFactorMode = mode;
        _numberOfCurrentSamples = 0;
        _update = true;
        _totalGeneratedSamples = 0;
        _sampleSum = 0f;
        _streamSum = 0;
        _measurementOverflowFlags = 0;
        this._streamMinimum = this._positiveLimit;
        this._streamMaximum = this._negativeLimit;
        this._minimum = this._positiveLimit;
        this._maximum = this._negativeLimit;
        _isFull = false;
        _samplesCollected = 0;
        _averageSlot = _averageBufferIndex = _streamedSamples = 0;
        // The first slot's overflow entry is cleared before the generator writes into it.
        _overflowRing[0] = 0;
    }

    /// <summary>
    /// Closes the slot in progress even if its group is short, then advances to the next slot,
    /// wrapping at 100000. The average still divides by the full factor: factor 10 with four
    /// samples summing 40 stores 4.
    /// </summary>
    private void WriteSlot()
    {
        if (_averageSlot >= 100000)
        {
            _averageSlot = 0;
        }

        if (_aggregateRing != null)
        {
            _aggregateRing[1][this._averageSlot] = this._streamMinimum;
            _aggregateRing[0][this._averageSlot] = this._streamMaximum;
        }
        if ((_update) && ((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate) && (_decimateRing != null))
        {
            _decimateRing[this._averageSlot] = _streamDecimate;
        }
        this._streamMinimum = _positiveLimit;
        this._streamMaximum = _negativeLimit;
        if (((_downSampleFactorMode & L.AcquisitionMode.Average) == L.AcquisitionMode.Average) && (_averageRing != null))
        {
            this._averageRing[this._averageSlot] = (short)(_streamSum / (long)_downSampleFactor);
        }
        this._streamedSamples++;
        _averageSlot++;
        if (_averageSlot >= 100000)
        {
            _averageSlot = 0;
        }
    }

    /// <summary>
    /// Streaming reducer for generator counts, with the same grouping as the block path. A finished
    /// group is written to the current ring slot, and the slot then advances, wrapping at 100000.
    /// The aggregate writes and the index change are locked so that ReadSample gets a whole
    /// aggregate pair and a stable index.
    /// </summary>
    private void CheckPopulateDoneAverage(short measurement)
    {
        _streamSum += measurement;

        if ((_downSampleFactorMode == L.AcquisitionMode.None) || (
            (_downSampleFactorMode & L.AcquisitionMode.Aggregate) == L.AcquisitionMode.Aggregate))
        {
            _streamMinimum = Math.Min(_streamMinimum, measurement);
            _streamMaximum = Math.Max(measurement, _streamMaximum);
        }

        if (_update && ((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate))
        {
            if (_bufferOldDecimate[0] != null)
            {
                _streamDecimate = measurement;
            }
            if (_bufferOldDecimate[1] != null)
            {
                _streamDecimate = measurement;
            }
        }
        _numberOfCurrentSamples++;
        if (_numberOfCurrentSamples % _downSampleFactor == 0)
        {
            lock (this._resultLocked)
            {
                if (_aggregateRing != null)
                {
                    _aggregateRing[1][this._averageSlot] = this._streamMinimum;
                    _aggregateRing[0][this._averageSlot] = this._streamMaximum;
                }
            }
            // Update decimated buffer
            if (((_downSampleFactorMode & L.AcquisitionMode.Decimate) == L.AcquisitionMode.Decimate) && (_decimateRing != null))
            {
                _decimateRing[_averageSlot] = _streamDecimate;
            }
            // Clear measurement buffer
            this._streamMinimum = _positiveLimit;
            this._streamMaximum = _negativeLimit;

            if (((_downSampleFactorMode & L.AcquisitionMode.Average) == L.AcquisitionMode.Average) && (_averageRing != null))
            {
                this._averageRing[this._averageSlot] = (short)(_streamSum / (long)_downSampleFactor);
            }
            this._streamedSamples++;
            lock (this._resultLocked)
            {
                _averageSlot++;
                if (_averageSlot >= 100000)
                {
                    _averageSlot = 0;
                }
            }
            // The new slot's overflow entry is cleared before the next TryWriteSample passes it to
            // the generator.
            _overflowRing[_averageSlot] = 0;
            _update = true;
            _streamSum = 0;
            return;
        }
        _update = false;
    }

    /// <summary>
    /// Block-path variant that pulls one count from the generator and folds it in, without any
    /// ring.
    /// </summary>
    public void ProcessSample(uint sampleIndex, ref short overflow)
    {
        short value = _generator.NextSample(sampleIndex, ref overflow);
        this.CheckPopulateDone(value);
    }

    /// <summary>
    /// Copies completed slot sampleIndex mod 100000 into every installed buffer at the destination
    /// index and ORs in its overflow bits. It returns false for a slot not yet completed. Recording
    /// the read slot lets TryWriteSample avoid writing over it.
    /// </summary>
    public bool ReadSample(uint sampleIndex, ref short overflow)
    {
        if (sampleIndex >= _streamedSamples)
        {
            return false;
        }

        lock (this._resultLocked)
        {
            this._averageBufferIndex = sampleIndex % 100000;
            if (_aggregateRing != null)
            {
                if (_bufferOld[0] != null)
                {
                    _bufferOld[0][this._totalGeneratedSamples] = _aggregateRing[0][this._averageBufferIndex];
                }
                if (_bufferOld[1] != null)
                {
                    _bufferOld[1][this._totalGeneratedSamples] = _aggregateRing[1][this._averageBufferIndex];
                }
            }
            if (_decimateRing != null)
            {
                if (_bufferOldDecimate[0] != null)
                {
                    _bufferOldDecimate[0][this._totalGeneratedSamples] = _decimateRing[this._averageBufferIndex];
                }
                if (_bufferOldDecimate[1] != null)
                {
                    _bufferOldDecimate[1][this._totalGeneratedSamples] = _decimateRing[this._averageBufferIndex];
                }
            }
            if (_averageRing != null)
            {
                if (_bufferOldAverage[0] != null)
                {
                    _bufferOldAverage[0][this._totalGeneratedSamples] = _averageRing[this._averageBufferIndex];
                }
                if (_bufferOldAverage[1] != null)
                {
                    _bufferOldAverage[1][this._totalGeneratedSamples] = _averageRing[this._averageBufferIndex];
                }
            }
            overflow = (short)(overflow | _overflowRing[this._averageBufferIndex]);
        }
        this._totalGeneratedSamples++;
        // At the cap, the destination index wraps to 0 and IsFull stays true until ResetFull; with
        // a cap of 300, the 300th read wraps.
        if (this._totalGeneratedSamples >= _maxTotalNumberOfSamples)
        {
            _isFull = true;
            this._totalGeneratedSamples = 0;
        }
        return true;
    }

    /// <summary>
    /// Produces one raw sample unless advancing would put the write slot on the slot last read;
    /// write slot 99999 with read slot 0 is refused. The current slot's overflow entry is passed to
    /// the generator by reference.
    /// </summary>
    public bool TryWriteSample(uint writePosition)
    {
        uint temp = (this._averageSlot + 1) % 100000;
        lock (this._resultLocked)
        {
            if (temp == this._averageBufferIndex)
            {
                return false;
            }
        }
        short value = _generator.NextSample(writePosition, ref this._overflowRing[this._averageSlot]);
        this.CheckPopulateDoneAverage(value);
        return true;
    }

    /// <summary>
    /// Writes out the partial group left when streaming stops.
    /// </summary>
    public void Flush()
    {
        WriteSlot();
    }
}
