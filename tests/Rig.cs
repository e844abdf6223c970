using System;
using Velbebex.Common.DalDefinitions;
using Xunit;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Four channels set up as a host does (README), on the 2 V range; Dispose stops every generator.
/// </summary>
internal sealed class Rig : IDisposable
{
    public const short Full = 32512;

    public readonly ChannelData[] Channels = new ChannelData[4];

    public Rig()
    {
        for (int index = 0; index < Channels.Length; index++)
        {
            ChannelData channel = new ChannelData((L.Channel)index, L.RangeSetting.Range2V);
            channel.SetPositiveLimit(Full);
            channel.SetNegativeLimit(-Full);
            channel.SetBaseline(1);
            channel.GetTrigger().SetTriggerSettings(new ChannelTrigger.TriggerSettings(0, 0, 0, 0, 0, 0, 0));
            channel.GetGenerator().SetRunning(true);
            Channels[index] = channel;
        }
    }

    public ChannelData Enable(int index, WaveType shape, float frequency, float amplitude)
    {
        ChannelData channel = Channels[index];
        channel.SetEnabled(true);
        Assert.True(channel.GetGenerator().SetWaveform(frequency, amplitude, 0f, shape));
        return channel;
    }

    /// <summary>
    /// The code the converter gives for a voltage on the 2 V range.
    /// </summary>
    public static double Code(double volts)
    {
        return Math.Floor(Full * volts / 2.0);
    }

    public void Dispose()
    {
        foreach (ChannelData channel in Channels)
        {
            channel.GetGenerator().Stop();
        }
    }
}
