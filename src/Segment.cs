/*
 * Keeps one capture segment's per-channel data: a ChannelState for each configured channel and,
 * for each channel, a primary and secondary sample array per acquisition mode. Configure creates
 * channel states on demand and Clear drops them, while the mode buffers are built once in the
 * constructor and survive Clear. SetSamples stores caller arrays in those slots, and GetSamples
 * and GetBuffers hand back the stored references. A channel without prebuilt buffers makes all
 * three throw ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

/// <summary>
/// Represents a segment of data.
/// </summary>
public class Segment
{
    private readonly uint maxSamples;

    /// <summary>
    /// Represents a channel of capture data 
    /// </summary>
    private readonly Dictionary<L.Channel, ChannelState> channelStates;

    /// <summary>
    /// Filled once in the constructor and never cleared, so stored sample arrays outlive both Clear
    /// and Configure.
    /// </summary>
    private readonly Dictionary<L.Channel, ModeBuffers> modeBuffers;

    public Segment(uint maxSamples)
    {
        channelStates = new Dictionary<L.Channel, ChannelState>();
        this.maxSamples = maxSamples;
        // The loop steps the enum by increment, so it adds an entry for every enum value from
        // ChannelA through ChannelD inclusive.
        modeBuffers = new Dictionary<L.Channel, ModeBuffers>(4);
        for (var channel = L.Channel.ChannelA; channel <= L.Channel.ChannelD; channel++)
        {
            modeBuffers.Add(channel, new ModeBuffers());
        }
    }

    /// <summary>
    /// Gets the maximum number of samples that can be stored in this segment.
    /// </summary>
    /// <returns>The maximum number of samples.</returns>
    public uint MaxSamples => maxSamples;

    /// <summary>
    /// Clears the current segment data.
    /// </summary>
    public void Clear()
    {
        // Removes channel states only; sample arrays stay in modeBuffers until SetSamples replaces
        // them.
        channelStates.Clear();
    }

    /// <summary>
    /// Represents one capture off specific channel.
    /// </summary>
    public void Configure(L.Channel channel, bool enabled, L.RangeSetting maxRange)
    {
        // A channel already present is only Reset, so the enabled and maxRange arguments are not
        // applied to it.
        if (channelStates.ContainsKey(channel))
        {
            var state = channelStates[channel];
            state.Reset();
            return;
        }

        channelStates.Add(channel, new ChannelState(channel, enabled, maxRange));
    }

    /// <summary>
    /// Returns null rather than throwing for a channel that Configure has not added since the last
    /// Clear.
    /// </summary>
    public ChannelState this[L.Channel channel] => channelStates.ContainsKey(channel) ? channelStates[channel] : null;

    public short[] GetSamples(L.Channel channel, L.AcquisitionMode mode)
    {
        if (!modeBuffers.ContainsKey(channel))
            throw new ArgumentOutOfRangeException("channel");
        var buffers = modeBuffers[channel];
        switch (mode)
        {
            // None is treated as Decimate here and in SetSamples.
            case L.AcquisitionMode.None:
            case L.AcquisitionMode.Decimate:
                // Can be null when nothing has been stored for this mode yet, because ModeBuffers
                // starts with empty slots.
                return buffers.NormalPrimary;
            case L.AcquisitionMode.Average:
                return buffers.AveragePrimary;
            case L.AcquisitionMode.Aggregate:
                return buffers.MinMaxPrimary;
            case L.AcquisitionMode.Distribution:
                return buffers.EnvelopePrimary;
            default:
                throw new ArgumentOutOfRangeException("mode");
        }
    }

    public short[][] GetBuffers(L.Channel channel, L.AcquisitionMode mode)
    {
        if (!modeBuffers.ContainsKey(channel))
            throw new ArgumentOutOfRangeException("channel");
        var buffers = modeBuffers[channel];
        // None has no case here and falls to default, so it throws. The returned array is the live
        // pair, index 0 primary and 1 secondary, so writes through it change what GetSamples
        // returns.
        switch (mode)
        {
            case L.AcquisitionMode.Decimate:
                return buffers.NormalBuffers;
            case L.AcquisitionMode.Average:
                return buffers.AverageBuffers;
            case L.AcquisitionMode.Aggregate:
                return buffers.MinMaxBuffers;
            case L.AcquisitionMode.Distribution:
                return buffers.EnvelopeBuffers;
            default:
                throw new ArgumentOutOfRangeException("mode");
        }
    }

    public void SetSamples(L.Channel channel, L.AcquisitionMode mode, short[] primary)
    {
        // Passes null for secondary, which replaces any earlier secondary array stored for that
        // mode.
        SetSamples(channel, mode, primary, null);
    }

    public void SetSamples(L.Channel channel, L.AcquisitionMode mode, short[] primary, short[] secondary)
    {
        if (!modeBuffers.ContainsKey(channel))
            throw new ArgumentOutOfRangeException("channel");
        var buffers = modeBuffers[channel];
        // Stores the references as given, without copying, so later changes to the caller's arrays
        // show through GetSamples and GetBuffers.
        switch (mode)
        {
            case L.AcquisitionMode.None:
            case L.AcquisitionMode.Decimate:
                buffers.NormalPrimary = primary;
                buffers.NormalSecondary = secondary;
                break;
            case L.AcquisitionMode.Average:
                buffers.AveragePrimary = primary;
                buffers.AverageSecondary = secondary;
                break;
            case L.AcquisitionMode.Aggregate:
                buffers.MinMaxPrimary = primary;
                buffers.MinMaxSecondary = secondary;
                break;
            case L.AcquisitionMode.Distribution:
                buffers.EnvelopePrimary = primary;
                buffers.EnvelopeSecondary = secondary;
                break;
            default:
                throw new ArgumentOutOfRangeException("mode");
        }
    }

    /// <summary>
    /// For each of four modes, holds a two-slot array where slot 0 is primary and slot 1 secondary;
    /// the named properties read and write those slots.
    /// </summary>
    internal class ModeBuffers
    {
        private readonly short[][] normal;
        private readonly short[][] minMax;
        private readonly short[][] average;
        private readonly short[][] envelope;

        internal ModeBuffers()
        {
            normal = new short[2][];
            minMax = new short[2][];
            average = new short[2][];
            envelope = new short[2][];
        }

        public short[][] NormalBuffers => normal;

        public short[] NormalSecondary
        {
            get { return normal[1]; }
            set { normal[1] = value; }
        }

        public short[] NormalPrimary
        {
            get { return normal[0]; }
            set { normal[0] = value; }
        }

        public short[][] MinMaxBuffers => minMax;

        public short[] MinMaxSecondary
        {
            get { return minMax[1]; }
            set { minMax[1] = value; }
        }

        public short[] MinMaxPrimary
        {
            get { return minMax[0]; }
            set { minMax[0] = value; }
        }

        public short[][] AverageBuffers => average;

        public short[] AverageSecondary
        {
            get { return average[1]; }
            set { average[1] = value; }
        }

        public short[] AveragePrimary
        {
            get { return average[0]; }
            set { average[0] = value; }
        }

        public short[][] EnvelopeBuffers => envelope;

        public short[] EnvelopeSecondary
        {
            get { return envelope[1]; }
            set { envelope[1] = value; }
        }

        public short[] EnvelopePrimary
        {
            get { return envelope[0]; }
            set { envelope[0] = value; }
        }
    }
}
