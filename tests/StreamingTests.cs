/*
 * Checks streaming runs against a Rig. Start builds a SamplingDriver for unit id 2 with auto stop,
 * all three down-sampling modes and a 1000-entry overview. It registers channel A's and B's
 * buffers and starts. Poll calls LatestValues repeatedly, copying each batch out of the buffers
 * right away because later batches overwrite them after the wrap. The tests check batch order,
 * waveform shape, averaging, trigger waiting and status codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Velbebex.Common.DalDefinitions;
using Xunit;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class StreamingTests
{
    /// <summary>
    /// Sets the overview buffer length and the size of most buffers.
    /// </summary>
    private const int Overview = 1000;

    private sealed class Call
    {
        public int Count;
        public uint Start;
        public short Triggered;
        public short Stopped;
        public short[] A;
        public short[] B;
    }

    private static SamplingDriver Start(Rig rig, TriggerController trigger, float interval, uint pre, uint post, short[] a, short[] b, uint ratio = 1)
    {
        // Each run gets its own SegmentBuffer, so runs within one test share only the Rig's
        // channels.
        SamplingDriver driver = new SamplingDriver(new SegmentBuffer(100000, 8, L.SegmentKind.Aligned), rig.Channels, 2);
        driver.Interval = interval;
        driver.PreTriggerSamples = pre;
        driver.PostTriggerSamples = post;
        driver.AutoStop = true;
        driver.DownSamplingMode(ratio, L.AcquisitionMode.Aggregate | L.AcquisitionMode.Decimate | L.AcquisitionMode.Average);
        driver.OverviewBufferSize = Overview;
        rig.Channels[0].SetBuffers(a, new short[Overview], L.AcquisitionMode.Aggregate);
        rig.Channels[1].SetBuffers(b, new short[Overview], L.AcquisitionMode.Aggregate);
        int ms;
        Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, driver.StartSampling(trigger, out ms));
        return driver;
    }

    /// <summary>
    /// Polls every gap ms until the run stops, enough values have been delivered or the time is up.
    /// </summary>
    private static List<Call> Poll(SamplingDriver driver, short[] a, short[] b, int milliseconds, int gap = 2, int enough = int.MaxValue)
    {
        List<Call> calls = new List<Call>();
        int delivered = 0;
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        // Polling ends when the time is up, when enough values have been delivered, or after a
        // batch reports the run stopped.
        while (DateTime.Now < end && delivered < enough && (calls.Count == 0 || calls[calls.Count - 1].Stopped == 0))
        {
            Thread.Sleep(gap);
            driver.LatestValues((handle, count, start, overflow, triggerAt, triggered, stopped, parameter) =>
            {
                Assert.Equal(2, handle);
                delivered += count;
                // The slice is copied during the callback because the overview buffer is reused
                // once the run wraps past its end.
                calls.Add(new Call { Count = count, Start = start, Triggered = triggered, Stopped = stopped, A = a[(int)start..(int)(start + count)], B = b[(int)start..(int)(start + count)] });
            }, IntPtr.Zero);
        }
        return calls;
    }

    [Fact]
    public void StreamsTheWaveformUntilAutoStop()
    {
        using (Rig rig = new Rig())
        {
            // 2.5 ms a sample: the overview holds 2.5 s, many times the gap between two polls.
            rig.Enable(0, WaveType.Sine, 4f, 1f);
            rig.Enable(1, WaveType.Square, 4f, 1f);
            short[] a = new short[Overview], b = new short[Overview];
            // A 4 Hz wave at 2.5 ms a sample spans 100 samples a period. 1200 samples wrap the
            // 1000-entry overview once.
            SamplingDriver driver = Start(rig, new TriggerController(), 2.5E+06f, 0, 1200, a, b);
            List<Call> calls = Poll(driver, a, b, 30000, 40);

            int total = 0;
            foreach (Call call in calls)
            {
                // Each batch starts where the last one ended, wrapping at the overview buffer's end.
                Assert.Equal(total % Overview, (int)call.Start);
                Assert.InRange(call.Start + call.Count, 0u, (uint)Overview);
                total += call.Count;
                for (int index = 1; index + 1 < call.Count; index++)
                {
                    // A sine of 100 samples a period: a[i-1] + a[i+1] = 2 cos(2π/100) a[i].
                    Assert.InRange(call.A[index - 1] + call.A[index + 1] - 2 * Math.Cos(2 * Math.PI / 100) * call.A[index], -6, 6);
                    // The square wave must read ±16256 everywhere except at the first and last
                    // sample of each batch.
                    Assert.Equal(Rig.Code(1), Math.Abs((int)call.B[index]));
                }
            }
            Assert.Equal(1200, total);
            Assert.Equal(1, calls[calls.Count - 1].Stopped);
            uint values;
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, driver.NoOfValues(out values));
            Assert.Equal(1200u, values);

            int handed = 0;
            driver.ReadyStreaming = (handle, count, start, overflow, triggerAt, triggered, stopped, parameter) => handed = count;
            short overflowed;
            // GetValues hands all 1200 values to ReadyStreaming in one call.
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, driver.GetValues(0, ref values, 0, out overflowed));
            Assert.Equal(1200, handed);
            AssertSine(a, Overview, 100);
        }
    }

    private static void AssertSine(short[] values, int count, double samplesPerPeriod)
    {
        Assert.Contains(values, value => Math.Abs(value) > Rig.Code(0.9));
        for (int index = 1; index + 1 < count; index++)
        {
            Assert.InRange(values[index - 1] + values[index + 1] - 2 * Math.Cos(2 * Math.PI / samplesPerPeriod) * values[index], -6, 6);
        }
    }

    [Fact]
    public void DecimatesToTheFirstSampleOfEachBlock()
    {
        using (Rig rig = new Rig())
        {
            // 100 samples a period, 25 after decimating by 4. The first aggregate buffer, the
            // shorter one, holds 250 of the 500 values.
            rig.Enable(0, WaveType.Sine, 1000f, 1f);
            short[] a = new short[Overview / 4], first = new short[Overview];
            rig.Channels[0].SetBuffers(first, null, L.AcquisitionMode.Decimate);
            // Ratio 4 turns 2000 samples into 500 values, but the 250-entry buffer holds only 250.
            SamplingDriver driver = Start(rig, new TriggerController(), 10000f, 0, 2000, a, new short[Overview], 4);
            foreach (Call call in Poll(driver, a, first, 30000))
            {
                if (call.Count > 2)
                {
                    AssertSine(call.B, call.Count, 25);
                }
            }

            Array.Clear(first);
            uint values = 2000;
            short overflow;
            driver.ReadyStreaming = (handle, count, start, overflowed, triggerAt, triggered, stopped, parameter) => { };
            driver.GetValues(0, ref values, 0, out overflow);
            Assert.Equal(250u, values);
            AssertSine(first, 250, 25);

            // Samples 100 to 300 are values 25 to 75.
            short[] whole = first[..250];
            values = 200;
            // A start of sample 100 maps to value 100 / 4 = 25, and 200 samples give 50 values.
            driver.GetValues(100, ref values, 0, out overflow);
            Assert.Equal(50u, values);
            Assert.Equal(whole[25..75], first[..50]);
        }
    }

    [Fact]
    public void AveragesEachBlockOfEachRunFromItsOwnSamples()
    {
        using (Rig rig = new Rig())
        {
            short[] a = new short[Overview], b = new short[Overview], mean = new short[Overview];
            rig.Channels[0].SetBuffers(mean, null, L.AcquisitionMode.Average);
            foreach (float volts in new[] { 1f, 0.5f })
            {
                // A square wave at 0 Hz holds volts or -volts. 1100 samples in blocks of 200 leave
                // the last block part-filled when the run stops.
                rig.Enable(0, WaveType.Square, 0f, volts);
                // With ratio 200, the 1100 samples give five full blocks plus 100 left over. The
                // second run at 0.5 V shows the means contain no samples from the first run.
                Poll(Start(rig, new TriggerController(), 1000f, 0, 1100, a, b, 200), a, b, 30000);
                Assert.All(mean[..5], value => Assert.Equal(Rig.Code(volts), Math.Abs((int)value)));
            }
        }
    }

    [Fact]
    public void WaitsForTheTriggerUntilItIsForced()
    {
        using (Rig rig = new Rig())
        {
            rig.Enable(0, WaveType.Sine, 100f, 1f);
            short[] a = new short[Overview], b = new short[Overview];
            TriggerController trigger = new TriggerController();
            // A configured trigger holds the run; without SetForced no batch reports triggered or
            // stopped.
            trigger.Configure(0, 0, () => { }, L.RangeSetting.Range2V);
            SamplingDriver driver = Start(rig, trigger, 1000f, 100, 500, a, b);

            // Forced only once more than pre + post values were delivered, which a run without the
            // trigger would not have gone past.
            List<Call> waiting = Poll(driver, a, b, 30000, enough: 601);
            Assert.All(waiting, call => Assert.Equal(0, call.Triggered + call.Stopped));
            Assert.True(waiting.Sum(call => call.Count) >= 601);
            trigger.SetForced(true);
            List<Call> calls = Poll(driver, a, b, 30000);
            Assert.Equal(1, calls[calls.Count - 1].Stopped);
            Assert.Single(calls, call => call.Triggered == 1);
            uint values;
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_OK, driver.NoOfValues(out values));
            // 600 is the 100 pre-trigger plus 500 post-trigger samples.
            Assert.Equal(600u, values);
        }
    }

    [Fact]
    public void NoValuesWhileBusyNorAfterAStopBeforeAnyRead()
    {
        using (Rig rig = new Rig())
        {
            rig.Enable(0, WaveType.Sine, 100f, 1f);
            // 100000 samples at 1 us take 0.1 s, so the run is still going when NoOfValues is
            // called.
            SamplingDriver driver = Start(rig, new TriggerController(), 1000f, 0, 100000, new short[Overview], new short[Overview]);
            uint values;
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_BUSY, driver.NoOfValues(out values));
            driver.Stop();
            // After Stop, with nothing read yet, NO_SAMPLES_AVAILABLE replaces BUSY.
            Assert.Equal(StandardDriverStatusCode.VELBEBEX_NO_SAMPLES_AVAILABLE, driver.NoOfValues(out values));
        }
    }
}
