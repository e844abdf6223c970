/*
 * Holds the types shared by the driver and its host: status codes, coupling, waveform shapes, and
 * within LibFunctionsDefinitions the channel, range, acquisition-mode and segment-layout enums
 * plus the callback delegates.
 */
using System;

namespace Velbebex.Common.DalDefinitions
{
    /// <summary>
    /// Status codes the driver calls return to the host.
    /// </summary>
    public enum StandardDriverStatusCode
    {
        VELBEBEX_OK = 0,
        /// <summary>
        /// The members after VELBEBEX_OK take 1 to 7 in declaration order.
        /// </summary>
        VELBEBEX_INVALID_PARAMETER,
        VELBEBEX_TOO_MANY_SEGMENTS,
        VELBEBEX_NOT_ENOUGH_SEGMENTS,
        VELBEBEX_BUSY,
        VELBEBEX_NO_SAMPLES_AVAILABLE,
        VELBEBEX_NOT_USED,
        VELBEBEX_CANCELLED
    }

    /// <summary>
    /// Per SignalGeneratorTests, AC coupling drops the offset and any DC level, while DC keeps
    /// both.
    /// </summary>
    public enum Coupling
    {
        VELBEBEX_AC,
        VELBEBEX_DC
    }

    /// <summary>
    /// The shapes SignalGenerator.ComputeSample can produce.
    /// </summary>
    public enum WaveType
    {
        Sine,
        Square,
        Triangle,
        RampUp,
        RampDown,
        Arbitrary,
        Sinc,
        Gaussian,
        HalfSine,
        DCVoltage
    }

    public static class LibFunctionsDefinitions
    {
        /// <summary>
        /// A to D are 0 to 3 and index the channel arrays. None (4) makes Segment throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public enum Channel
        {
            ChannelA = 0,
            ChannelB = 1,
            ChannelC = 2,
            ChannelD = 3,
            None
        }

        public enum ChannelState
        {
            Disabled,
            Enabled
        }

        public enum ChannelMode
        {
            Block,
            Streaming
        }

        public struct ChannelConfig
        {
            public Channel Channel;
            public short RangeIndex;
            public ChannelMode Mode;
        }

        /// <summary>
        /// Input ranges in the order of ChannelData's full-scale table.
        /// </summary>
        public enum RangeSetting
        {
            /// <summary>
            /// The values follow declaration order from 0 to 12, so inserting a member shifts every
            /// later range.
            /// </summary>
            Range10mV,
            Range20mV,
            Range50mV,
            Range100mV,
            Range200mV,
            Range500mV,
            Range1V,
            Range2V,
            Range5V,
            Range10V,
            Range20V,
            Range50V,
            Range100V
        }

        /// <summary>
        /// Modes combine as bits: Aggregate | Decimate | Average is 7. None stores into the
        /// Decimate slot, but GetBuffers refuses it.
        /// </summary>
        [Flags]
        public enum AcquisitionMode
        {
            None = 0,
            Aggregate = 1,
            Decimate = 2,
            Average = 4,
            Distribution = 8
        }

        /// <summary>
        /// Per SegmentMemoryTests, splitting 10000 with 4 into 3 segments gives 3072 samples each
        /// for Aligned and 2397 for PowerOfTwo.
        /// </summary>
        public enum SegmentKind
        {
            Aligned,
            PowerOfTwo
        }

        public delegate void TriggerHandler();

        public delegate void ReadyBlockCallback(short handle, StandardDriverStatusCode status, IntPtr parameter);

        /// <summary>
        /// startIndex points into the overview buffer, and a batch never runs past its end.
        /// triggered and autoStop are 1 when set.
        /// </summary>
        public delegate void ReadyStreamingCallback(short handle, int noOfSamples, uint startIndex, short overflow, uint triggerAt, short triggered, short autoStop, IntPtr parameter);
    }
}
