/*
 * Runs block captures end to end on a Rig: per-segment waveform contents, the three down-sampling
 * modes, clipping with overflow flags, the segment-count check and early endings. Configure fixes
 * 100 pre-trigger and 400 post-trigger samples, unit id 1 and two memory channels. Capture starts
 * a run, waits for ReadyBlock and checks both its status and that every requested segment
 * completed.
 */
using System;
using System.Threading;
using Velbebex.Common.DalDefinitions;
using Xunit;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class BlockCaptureTests
{
    private const int Samples = 500;

    internal static BlockCapture Configure(Rig rig, SegmentBuffer memory, uint segments, float interval, L.AcquisitionMode mode, uint ratio, Action<StandardDriverStatusCode> ready)
    {
        BlockCapture block = new BlockCapture(memory, rig.Channels, 1);
        block.Interval = interval;
        block.PreTriggerSamples = 100;
        block.PostTriggerSamples = Samples - 100;
        block.MemoryChannels = 2;
        block.SetSegmentCount(segments);
        block.SetChannelRange(L.RangeSetting.Range10V);
        block.DownSamplingMode(ratio, mode);
        block.ReadyBlock = (handle, status, parameter) => ready(status);
        return block;
    }

    private static BlockCapture Capture(Rig rig, SegmentBuffer memory, uint segments, L.AcquisitionMode mode, uint ratio)
    {
        ManualResetEventSlim done = new ManualResetEventSlim();
        // Starts as CANCELLED so that a callback which never fires cannot leave OK behind.
        StandardDriverStatusCode result = StandardDriverStatusCode.VELBEBEX_CANCELLED;
        BlockCapture block = Configure(rig, memory, segments, 10000f, mode, ratio, status => { result = status; done.Set(); });
        int ms;
        Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, block.StartSampling(null, out ms));
        Assert.True(done.Wait(30000));
        Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, result);
        // ReadyBlock must not come before every requested segment has been captured.
        Assert.Equal(segments, block.CapturesCompleted);
        return block;
    }

    private static void Near(double expected, short actual)
    {
        // Allows ±3 codes around the ideal, about 0.4 mV on the 2 V range.
        Assert.InRange(actual, expected - 3, expected + 3);
    }

    [Fact]
    public void SegmentsHoldTheWaveformOfEachChannel()
    {
        using (Rig rig = new Rig())
        {
            rig.Enable(0, WaveType.Sine, 1000f, 1f);
            rig.Enable(1, WaveType.Square, 1000f, 1f);
            SegmentBuffer memory = new SegmentBuffer(100000, 8, L.SegmentKind.Aligned);
            int size;
            memory.Allocate(3, out size);
            short[][][] max = new short[3][][];
            for (uint segment = 0; segment < 3; segment++)
            {
                max[segment] = new short[][] { new short[Samples], new short[Samples] };
                // Each segment's maximum arrays are kept in max so that every segment can be
                // checked after the run. The minimum arrays are not examined.
                memory[segment].SetSamples(L.Channel.ChannelA, L.AcquisitionMode.Aggregate, max[segment][0], new short[Samples]);
                memory[segment].SetSamples(L.Channel.ChannelB, L.AcquisitionMode.Aggregate, max[segment][1], new short[Samples]);
            }
            BlockCapture block = Capture(rig, memory, 3, L.AcquisitionMode.Aggregate, 1);

            uint count = Samples;
            short[] overflow = new short[3];
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, block.GetValues(0, ref count, 0, overflow, 3));
            Assert.Equal((uint)Samples, count);
            for (int segment = 0; segment < 3; segment++)
            {
                Assert.Equal(0, overflow[segment]);
                for (int index = 0; index < Samples; index++)
                {
                    // 1 kHz at 10 us: 100 samples a period.
                    Near(Rig.Code(Math.Sin(2 * Math.PI * index / 100.0)), max[segment][0][index]);
                    // Samples 0 and 50 of each period sit on the square wave's edges. The others
                    // must read 16256 in the first half and -16256 in the second.
                    if (index % 50 != 0)
                    {
                        Assert.Equal(index % 100 < 50 ? Rig.Code(1) : Rig.Code(-1), max[segment][1][index]);
                    }
                }
            }
        }
    }

    [Fact]
    public void DownSamplingGivesAggregateDecimateAndAverage()
    {
        using (Rig rig = new Rig())
        {
            ChannelData channel = rig.Enable(0, WaveType.Sine, 1000f, 1f);
            short[] max = new short[100], min = new short[100], first = new short[100], mean = new short[100];
            channel.SetBuffers(max, min, L.AcquisitionMode.Aggregate);
            channel.SetBuffers(first, null, L.AcquisitionMode.Decimate);
            channel.SetBuffers(mean, null, L.AcquisitionMode.Average);
            // Ratio 4 turns 500 samples into 125 values, and the 100-entry buffers take the first
            // 100. Value i covers raw samples 4i to 4i+3; for example, value 1 holds the max, min,
            // first and mean of samples 4 to 7.
            BlockCapture block = Capture(rig, new SegmentBuffer(100000, 8, L.SegmentKind.Aligned), 1, L.AcquisitionMode.Aggregate | L.AcquisitionMode.Decimate | L.AcquisitionMode.Average, 4);

            uint count = 100;
            short overflow;
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, block.GetValues(0, ref count, 0, out overflow));
            Assert.Equal(100u, count);
            for (int index = 0; index < 100; index++)
            {
                double[] volts = new double[4];
                for (int step = 0; step < 4; step++)
                {
                    volts[step] = Math.Sin(2 * Math.PI * (4 * index + step) / 100.0);
                }
                Near(Rig.Code(Math.Max(Math.Max(volts[0], volts[1]), Math.Max(volts[2], volts[3]))), max[index]);
                Near(Rig.Code(Math.Min(Math.Min(volts[0], volts[1]), Math.Min(volts[2], volts[3]))), min[index]);
                Near(Rig.Code(volts[0]), first[index]);
                Near(Rig.Code((volts[0] + volts[1] + volts[2] + volts[3]) / 4), mean[index]);
            }
        }
    }

    [Fact]
    public void AskingPastTheBuffersGivesTheCountWritten()
    {
        using (Rig rig = new Rig())
        {
            // A ratio of 1000 steps through the generator 10 samples at a time.
            rig.Enable(0, WaveType.Sine, 1000f, 1f).SetBuffers(new short[100], new short[100], L.AcquisitionMode.Aggregate);
            BlockCapture block = Capture(rig, new SegmentBuffer(100000, 8, L.SegmentKind.Aligned), 1, L.AcquisitionMode.Aggregate, 1000);

            // Asking for 200 values returns a count of 100, the length of the registered buffers.
            uint count = 200;
            short overflow;
            block.GetValues(0, ref count, 0, out overflow);
            Assert.Equal(100u, count);
        }
    }

    [Fact]
    public void PastTheRangeClampsAndFlagsTheChannel()
    {
        using (Rig rig = new Rig())
        {
            rig.Enable(0, WaveType.Sine, 1000f, 1f);
            // A 3 V sine clips on the 2 V range. Its peak at sample 25 and its trough at sample 75
            // read ±32512. Sample 5, at 3 sin(0.1π) ≈ 0.927 V, stays in range at about 15070.
            ChannelData channel = rig.Enable(1, WaveType.Sine, 1000f, 3f);
            short[] max = new short[100];
            channel.SetBuffers(max, new short[100], L.AcquisitionMode.Aggregate);
            rig.Channels[0].SetBuffers(new short[100], new short[100], L.AcquisitionMode.Aggregate);
            BlockCapture block = Capture(rig, new SegmentBuffer(100000, 8, L.SegmentKind.Aligned), 1, L.AcquisitionMode.Aggregate, 1);

            uint count = 100;
            short overflow;
            block.GetValues(0, ref count, 0, out overflow);
            // Only bit 1 is set, for channel B; channel A's 1 V wave stays in range.
            Assert.Equal(1 << 1, overflow);
            Assert.Equal(Rig.Full, max[25]);
            Assert.Equal(-Rig.Full, max[75]);
            Near(Rig.Code(3 * Math.Sin(2 * Math.PI * 0.05)), max[5]);
        }
    }

    [Fact]
    public void SegmentCountMustFitTheAllocatedSegments()
    {
        using (Rig rig = new Rig())
        {
            SegmentBuffer memory = new SegmentBuffer(100000, 8, L.SegmentKind.Aligned);
            int size;
            memory.Allocate(3, out size);
            int ms;
            // StartSampling itself refuses both zero segments and four of the three allocated, so
            // no callback is needed.
            foreach (uint segments in new uint[] { 0, 4 })
            {
                BlockCapture block = Configure(rig, memory, segments, 10000f, L.AcquisitionMode.Aggregate, 1, status => { });
                Assert.Equal(StandardDriverStatusCode.VELBEBEX_NOT_ENOUGH_SEGMENTS, block.StartSampling(null, out ms));
            }
        }
    }

    [Fact]
    public void StopCancelsAndAutoTriggerTimeEndsEarlyWithOk()
    {
        using (Rig rig = new Rig())
        {
            rig.Enable(0, WaveType.Sine, 1000f, 1f);
            foreach (bool stop in new[] { true, false })
            {
                ManualResetEventSlim done = new ManualResetEventSlim();
                StandardDriverStatusCode result = StandardDriverStatusCode.VELBEBEX_BUSY;
                // 200 ms a sample makes the expected busy time about 50 s, ten times the bound below.
                BlockCapture block = Configure(rig, new SegmentBuffer(100000, 8, L.SegmentKind.Aligned), 1, 2E+08f, L.AcquisitionMode.Aggregate, 1, status => { result = status; done.Set(); });
                // One pass stops the run at once and expects CANCELLED. The other sets an
                // AutoTriggerTime of 20 and expects OK. Both must finish within 5 s even at 200 ms
                // a sample.
                block.AutoTriggerTime = stop ? 0u : 20u;
                DateTime start = DateTime.Now;
                int ms;
                block.StartSampling(null, out ms);
                if (stop)
                {
                    block.Stop();
                }
                Assert.True(done.Wait(5000));
                Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(5));
                Assert.Equal(stop ? StandardDriverStatusCode.VELBEBEX_CANCELLED : StandardDriverStatusCode.VELBEBEX_OK, result);
            }
        }
    }
}
