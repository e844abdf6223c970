/*
 * Checks how SegmentBuffer sizes, keeps, resets and releases its segments, and how a Segment
 * stores sample arrays by channel and acquisition mode.
 */
using System;
using Velbebex.Common.DalDefinitions;
using Xunit;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class SegmentMemoryTests
{
    /// <summary>
    /// The PowerOfTwo case expects 10000 / 4 - 103 = 2397.
    /// </summary>
    [Theory]
    [InlineData(L.SegmentKind.Aligned, 3072)]
    [InlineData(L.SegmentKind.PowerOfTwo, 10000 / 4 - 103)]
    public void AllocateSizesTheSegmentsByKind(L.SegmentKind kind, int expected)
    {
        SegmentBuffer memory = new SegmentBuffer(10000, 4, kind);
        int size;
        Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, memory.Allocate(3, out size));
        Assert.Equal(expected, size);
        Assert.Equal(3u, memory.SegmentCount);
        Assert.Equal((uint)expected, memory[2].MaxSamples);
    }

    [Fact]
    public void TooManySegmentsKeepsTheOldOnes()
    {
        SegmentBuffer memory = new SegmentBuffer(10000, 4, L.SegmentKind.Aligned);
        int size;
        memory.Allocate(3, out size);
        Segment first = memory[0];
        // A failed allocation reports size 0 and keeps the same three Segment objects.
        Assert.Equal(StandardDriverStatusCode.VELBEBEX_TOO_MANY_SEGMENTS, memory.Allocate(5, out size));
        Assert.Equal(0, size);
        Assert.Equal(3u, memory.SegmentCount);
        Assert.Same(first, memory[0]);
    }

    [Fact]
    public void ResetClearsStatesAndActiveIndexAndReleaseEmpties()
    {
        SegmentBuffer memory = new SegmentBuffer(10000, 4, L.SegmentKind.Aligned);
        int size;
        memory.Allocate(3, out size);
        // SetActiveSegment returns the chosen segment, and Configure gives it a state for channel
        // B. ResetSegments drops that state and sets the active index back to 0.
        memory.SetActiveSegment(2).Configure(L.Channel.ChannelB, true, L.RangeSetting.Range5V);
        Assert.NotNull(memory[2][L.Channel.ChannelB]);
        memory.ResetSegments();
        Assert.Null(memory[2][L.Channel.ChannelB]);
        Assert.Equal(0u, memory.ActiveSegment);
        memory.Release();
        Assert.Equal(0u, memory.SegmentCount);
    }

    [Fact]
    public void SamplesAreKeptPerModeAndChannel()
    {
        Segment segment = new Segment(100);
        short[] primary = new short[4], secondary = new short[4], average = new short[4];
        segment.SetSamples(L.Channel.ChannelC, L.AcquisitionMode.Aggregate, primary, secondary);
        // The single-array overload leaves the secondary slot null, as the GetBuffers check below
        // shows.
        segment.SetSamples(L.Channel.ChannelC, L.AcquisitionMode.Average, average);
        Assert.Same(primary, segment.GetSamples(L.Channel.ChannelC, L.AcquisitionMode.Aggregate));
        Assert.Same(average, segment.GetSamples(L.Channel.ChannelC, L.AcquisitionMode.Average));
        Assert.Null(segment.GetSamples(L.Channel.ChannelD, L.AcquisitionMode.Aggregate));
        short[][] buffers = segment.GetBuffers(L.Channel.ChannelC, L.AcquisitionMode.Aggregate);
        Assert.Same(primary, buffers[0]);
        Assert.Same(secondary, buffers[1]);
        Assert.Null(segment.GetBuffers(L.Channel.ChannelC, L.AcquisitionMode.Average)[1]);

        // Storing under None is read back through Decimate, yet GetBuffers with None throws.
        segment.SetSamples(L.Channel.ChannelC, L.AcquisitionMode.None, primary);
        Assert.Same(primary, segment.GetSamples(L.Channel.ChannelC, L.AcquisitionMode.Decimate));
        Assert.Throws<ArgumentOutOfRangeException>(() => segment.GetBuffers(L.Channel.ChannelC, L.AcquisitionMode.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => segment.SetSamples(L.Channel.None, L.AcquisitionMode.Average, primary));
        Assert.Throws<ArgumentOutOfRangeException>(() => segment.GetSamples(L.Channel.None, L.AcquisitionMode.Average));
    }
}
