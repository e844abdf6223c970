using System;
using Pico.Common.DalDefinitions;

/// <summary>
/// Driver operations the host calls; the status codes follow the device driver conventions.
/// </summary>
internal interface ISamplingDriver
{
    Pico.Common.DalDefinitions.StandardDriverStatusCode Stop();

    Pico.Common.DalDefinitions.StandardDriverStatusCode StartSampling(TriggerController triggerController, out int timeIndisposedMs);

    uint AutoTriggerTime { set; }

    bool Ready { get; set; }

    Pico.Common.DalDefinitions.StandardDriverStatusCode LatestValues(L.ReadyStreamingCallback lpReady, nint pParameter);

    /// <summary>
    /// Returns Busy or NoSamplesAvailable, with nothing copied, when NoOfValues does.
    /// </summary>
    Pico.Common.DalDefinitions.StandardDriverStatusCode GetValues(uint startIndex, ref uint noOfSamples, uint segmentIndex, out short overflow);

    Pico.Common.DalDefinitions.StandardDriverStatusCode GetValues(uint startIndex, ref uint nSamples, uint segmentIndex, short[] overflow, uint nCaptures);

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

    Pico.Common.DalDefinitions.StandardDriverStatusCode NoOfValues(out uint noOfValues);
}
