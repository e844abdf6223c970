/*
 * Checks trigger behaviour at three levels: hold-off and forcing on a running block capture, the
 * arm and reset state of a trigger controller, and a channel's handling of a disabled trigger and
 * its time scaling by the sample window. The capture tests share one helper that configures a
 * capture on a Rig and signals an event from its completion callback. Each test then waits on that
 * event with a 30 s limit rather than polling.
 */
using System;
using System.Threading;
using Velbebex.Common.DalDefinitions;
using Xunit;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class TriggerTests
{
    private static void Start(Rig rig, TriggerController trigger, ManualResetEventSlim done)
    {
        // Completion is seen only through the callback setting done, and the status argument is
        // ignored.
        BlockCapture block = BlockCaptureTests.Configure(rig, new SegmentBuffer(100000, 8, L.SegmentKind.Aligned), 1, 10000f, L.AcquisitionMode.Aggregate, 1, status => done.Set());
        int ms;
        // The value returned in ms is not used, since the tests measure elapsed time themselves.
        block.StartSampling(trigger, out ms);
    }

    [Fact]
    public void BlockCaptureWaitsForTheHoldOffOrTheForce()
    {
        using (Rig rig = new Rig())
        {
            rig.Enable(0, WaveType.Sine, 1000f, 1f);
            TriggerController trigger = new TriggerController();
            // 300 ms in nanoseconds.
            trigger.SetHoldOff(3E+08);
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The start time is taken before sampling begins, so the measured span covers the
            // whole hold-off.
            DateTime start = DateTime.Now;
            Start(rig, trigger, done);
            Assert.True(done.Wait(30000));
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(300));

            // A fresh controller and event are needed because the first event is already set.
            trigger = new TriggerController();
            // 1E+12 ns is 1000 s, far longer than any wait here, so only the force can end this
            // capture.
            trigger.SetHoldOff(1E+12);
            done = new ManualResetEventSlim();
            Start(rig, trigger, done);
            // No completion within 100 ms shows the hold-off is holding the capture back before
            // the force.
            Assert.False(done.Wait(100));
            trigger.SetForced(true);
            Assert.True(done.Wait(30000));
        }
    }

    [Fact]
    public void ArmingKeepsTheFirstTimeAndResetClearsIt()
    {
        TriggerController trigger = new TriggerController();
        // 1 s in nanoseconds.
        trigger.SetHoldOff(1E+09);
        // The first call records the arm time and returns false because 1 s has not yet passed.
        Assert.False(trigger.ArmTrigger());
        Thread.Sleep(100);
        Assert.False(trigger.ArmTrigger());
        Thread.Sleep(950);
        // Measured from the first call, 1.05 s ago, not from the second.
        Assert.True(trigger.ArmTrigger());

        trigger.SetForced(true);
        Assert.False(trigger.HasHandler());
        // Any callback, even an empty one, is enough for HasHandler to report true.
        trigger.Configure(0, 0, () => { }, L.RangeSetting.Range2V);
        Assert.True(trigger.HasHandler());
        // Reset is checked against the forced flag set above and the hold-off that had already
        // elapsed.
        trigger.Reset();
        Assert.False(trigger.IsForced());
        Assert.False(trigger.IsHoldOffElapsed());
    }

    [Fact]
    public void DisabledChannelTriggerReportsNothingAndKeepsItsConfig()
    {
        ChannelTrigger trigger = new ChannelTrigger();
        L.ChannelConfig config = new L.ChannelConfig { Channel = L.Channel.ChannelB, RangeIndex = 3, Mode = L.ChannelMode.Streaming };
        trigger.Configure(config, L.ChannelState.Enabled, L.RangeSetting.Range5V, 7);
        Assert.Equal(L.Channel.ChannelB, trigger.GetChannel());
        Assert.Equal(3, trigger.GetRangeIndex());
        Assert.Equal(L.ChannelMode.Streaming, trigger.GetMode());

        // The disabled state hides the channel and range index but keeps the range, offset and
        // mode from the enabled call, so Range1V and 9 are not applied.
        trigger.Configure(new L.ChannelConfig { Channel = L.Channel.ChannelC, RangeIndex = 5 }, L.ChannelState.Disabled, L.RangeSetting.Range1V, 9);
        Assert.Equal(L.Channel.None, trigger.GetChannel());
        Assert.Equal(0, trigger.GetRangeIndex());
        Assert.Equal(L.RangeSetting.Range5V, trigger.GetRange());
        Assert.Equal(7u, trigger.GetSampleOffset());
        Assert.Equal(L.ChannelMode.Streaming, trigger.GetMode());
    }

    [Theory]
    // A 1 ms window at 1 MHz is 1000 samples: (1000 - 200) / (600 - 200) doubles the offset.
    [InlineData(0.001, 0u, 600ul, 20L)]
    // Without a window the trigger sample sizes the segment: (500 - 200) / 400.
    [InlineData(0.0, 500u, 600ul, 7L)]
    // A window of zero width leaves the offset as it is.
    [InlineData(0.001, 0u, 200ul, 10L)]
    public void ConvertTimeScalesBySegmentOverWindow(double offsetTime, uint triggerSample, ulong end, long expected)
    {
        using (Rig rig = new Rig())
        {
            ChannelData channel = rig.Channels[0];
            channel.GetTrigger().SetTriggerSettings(new ChannelTrigger.TriggerSettings(offsetTime, 1E+06, triggerSample, 0, 0, 0, 0));
            ChannelState window = new ChannelState(L.Channel.ChannelA, true, L.RangeSetting.Range2V);
            // FirstSample and Position bound the window from 200 to end, so the divisor is end
            // minus 200.
            window.FirstSample = 200;
            window.Position = end;
            channel.SetSampleWindow(window);
            // In the second case 10 × 0.75 gives 7.5, which is expected back as 7.
            Assert.Equal(expected, channel.ConvertTime(10.0));
        }
    }
}
