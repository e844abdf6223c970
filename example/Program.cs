/*
 * Runs one block capture and then one streaming run against four channels whose readings come from
 * their signal generators. Channels A and B are enabled with 1 kHz sine and square waves; C and D
 * stay disabled, though their generators also run. The block run registers each segment's arrays
 * first, waits on ReadyBlock and prints a few codes. The streaming run then polls LatestValues
 * until the callback reports autoStop or ten seconds pass. The finally block stops every generator
 * and releases the id, whichever way the runs end.
 */
using System;
using System.Threading;
using Velbebex.Common.DalDefinitions;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

/// <summary>
/// Plays the host's part once: a block capture over two segments, then a streaming run.
/// </summary>
internal static class Program
{
    private const int Samples = 1000;

    private static int Main()
    {
        // Both drivers get this id as their unit handle. Per IdPoolTests, AcquireId gives the
        // lowest free id from 1 to 4, or 0 once all four are taken.
        short id = IdPool.AcquireId();
        SegmentBuffer memory = new SegmentBuffer(100000, 8, L.SegmentKind.Aligned);
        int maxSamples;
        // Splits the buffer into two segments and reports each one's sample capacity.
        // SetSegmentCount below must not ask for more segments than were allocated.
        memory.Allocate(2, out maxSamples);

        ChannelData[] channels = new ChannelData[4];
        for (int index = 0; index < channels.Length; index++)
        {
            ChannelData channel = new ChannelData((L.Channel)index, L.RangeSetting.Range2V);
            // ±32512 are the full-scale codes. On the 2 V range a voltage v reads floor(32512 × v
            // / 2), so 1 V gives 16256.
            channel.SetPositiveLimit(32512);
            channel.SetNegativeLimit(-32512);
            channel.SetBaseline(1);
            channel.SetRange(L.RangeSetting.Range2V);
            channel.SetEnabled(index < 2);
            channel.GetTrigger().SetTriggerSettings(new ChannelTrigger.TriggerSettings(0, 0, 0, 0, 0, 0, 0));
            // This must come before SetWaveform at the end of the loop. A generator that is not
            // running accepts a waveform without storing it, and it yields scaled noise instead
            // (SignalGeneratorTests).
            channel.GetGenerator().SetRunning(true);
            channels[index] = channel;
        }
        channels[0].GetGenerator().SetWaveform(1000f, 1f, 0f, WaveType.Sine);
        channels[1].GetGenerator().SetWaveform(1000f, 1f, 0f, WaveType.Square);

        try
        {
            // Block capture: 10 us a sample over two segments.
            BlockCapture block = new BlockCapture(memory, channels, id);
            // Interval is in nanoseconds, so a 1 kHz wave spans 100 samples here.
            block.Interval = 10000f;
            block.PreTriggerSamples = 200;
            block.PostTriggerSamples = Samples - 200;
            block.MemoryChannels = 2;
            block.SetSegmentCount(2);
            block.SetChannelRange(L.RangeSetting.Range10V);
            block.DownSamplingMode(1, L.AcquisitionMode.Aggregate);
            ManualResetEventSlim ready = new ManualResetEventSlim();
            block.ReadyBlock = (handle, status, parameter) =>
            {
                Console.WriteLine("block ready: unit " + handle + ", " + status);
                ready.Set();
            };
            for (uint segment = 0; segment < 2; segment++)
            {
                for (int index = 0; index < 2; index++)
                {
                    // The capture writes into these arrays. GetSamples later returns the first
                    // array of each pair, the maxima.
                    memory[segment].SetSamples((L.Channel)index, L.AcquisitionMode.Aggregate, new short[Samples], new short[Samples]);
                }
            }
            int timeIndisposedMs;
            block.StartSampling(null, out timeIndisposedMs);
            if (!ready.Wait(10000))
            {
                Console.WriteLine("block capture did not complete");
                return 1;
            }
            uint count = Samples;
            short[] overflow = new short[2];
            // With two segments, overflow gets one entry per segment, each a bit mask of the
            // channels that went past their range.
            block.GetValues(0, ref count, 0, overflow, 2);
            for (uint segment = 0; segment < 2; segment++)
            {
                for (int index = 0; index < 2; index++)
                {
                    short[] codes = memory[segment].GetSamples((L.Channel)index, L.AcquisitionMode.Aggregate);
                    // Index 50 is left out because at 100 samples a period it falls on the square
                    // wave's edge.
                    Console.WriteLine("segment " + segment + " channel " + (L.Channel)index + ": " + string.Join(" ", codes[0], codes[10], codes[20], codes[30], codes[40], codes[60], codes[70]));
                }
            }

            // Streaming: 100 us a sample, stopping by itself after 3000 samples.
            SamplingDriver streaming = new SamplingDriver(memory, channels, id);
            streaming.Interval = 100000f;
            streaming.PreTriggerSamples = 0;
            streaming.PostTriggerSamples = 3000;
            streaming.AutoStop = true;
            streaming.DownSamplingMode(1, L.AcquisitionMode.Aggregate);
            // 3000 samples pass through these 1000-entry buffers, so the start index that
            // LatestValues reports wraps back to 0 three times.
            streaming.OverviewBufferSize = Samples;
            for (int index = 0; index < 2; index++)
            {
                channels[index].SetBuffers(new short[Samples], new short[Samples], L.AcquisitionMode.Aggregate);
            }
            streaming.StartSampling(new TriggerController(), out timeIndisposedMs);
            bool stopped = false;
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!stopped && DateTime.Now < end)
            {
                // At 100 us a sample, 20 ms brings about 200 new samples, well inside the
                // 1000-entry buffer.
                Thread.Sleep(20);
                streaming.LatestValues((handle, values, start, overflowed, triggerAt, triggered, autoStop, parameter) =>
                {
                    Console.WriteLine("streamed " + values + " values from " + start + (autoStop != 0 ? ", stopped" : ""));
                    stopped = autoStop != 0;
                }, IntPtr.Zero);
            }
            if (!stopped)
            {
                streaming.Stop();
                Console.WriteLine("streaming did not stop by itself");
                return 1;
            }
            return 0;
        }
        finally
        {
            foreach (ChannelData channel in channels)
            {
                channel.GetGenerator().Stop();
            }
            IdPool.ReleaseId(id);
        }
    }
}
