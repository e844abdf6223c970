/*
 * Declares the driver contract that SamplingDriver implements: starting and stopping sampling,
 * reading streamed or stored values, and setting capture parameters. Several members are
 * write-only properties, so callers configure the driver without reading the settings back.
 */
using System;
using Velbebex.Common.DalDefinitions;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

internal interface ISamplingDriver
{
    Velbebex.Common.DalDefinitions.StandardDriverStatusCode Stop();

    /// <summary>
    /// timeIndisposedMs is an output, and SamplingDriver always sets it to 0.
    /// </summary>
    Velbebex.Common.DalDefinitions.StandardDriverStatusCode StartSampling(TriggerController triggerController, out int timeIndisposedMs);

    uint AutoTriggerTime { set; }

    bool Ready { get; set; }

    Velbebex.Common.DalDefinitions.StandardDriverStatusCode LatestValues(L.ReadyStreamingCallback lpReady, nint pParameter);

    /// <summary>
    /// In SamplingDriver, noOfSamples goes in as the requested count and comes back as the number
    /// of values delivered.
    /// </summary>
    Velbebex.Common.DalDefinitions.StandardDriverStatusCode GetValues(uint startIndex, ref uint noOfSamples, uint segmentIndex, out short overflow);

    Velbebex.Common.DalDefinitions.StandardDriverStatusCode GetValues(uint startIndex, ref uint nSamples, uint segmentIndex, short[] overflow, uint nCaptures);

    uint PreTriggerSamples { get; set; }

    uint PostTriggerSamples { get; set; }

    nint Parameter { set; }

    L.ReadyBlockCallback ReadyBlock { set; }

    L.ReadyStreamingCallback ReadyStreaming { set; }

    uint TriggerDelay { set; }

    short MemoryChannels { set; }

    uint OverviewBufferSize { set; }

    uint CapturesCompleted { get; }

    float Interval { get; set; }

    bool AutoStop { set; }

    ChannelData[] Channels { get; }

    void DownSamplingMode(uint downSample, L.AcquisitionMode mode);

    Velbebex.Common.DalDefinitions.StandardDriverStatusCode NoOfValues(out uint noOfValues);
}
