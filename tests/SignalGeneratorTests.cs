/*
 * Checks SignalGenerator output at known phases, its refusal of out-of-range settings, and the
 * noise a stopped generator gives. Stream attaches a writer, prepares the generator as a capture
 * does, and collects eight samples.
 */
using System;
using System.Collections.Generic;
using Velbebex.Common.DalDefinitions;
using Xunit;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public class SignalGeneratorTests
{
    /// <summary>
    /// Eight samples a quarter of π apart (125 Hz at 1 ms) from a window prepared as a capture does.
    /// </summary>
    private static List<float> Stream(SignalGenerator generator, ChannelState window)
    {
        List<float> values = new List<float>();
        generator.AddSampleWriter((value, last) => { values.Add(value); return true; });
        // 1E+06 ns is 1 ms a sample, so a 125 Hz wave advances π/4 per sample, starting from phase
        // 0.
        generator.GenerateDefault(new ChannelTrigger(), null, window, 1E+06, 0);
        generator.StreamSamples(0f, 0, 8, 1);
        return values;
    }

    /// <summary>
    /// With an amplitude of 2, sin(π/4) gives 1.41421. A DC offset of 0.5 shifts each value by 0.5,
    /// while AC coupling removes it. Square reads ±2 and the ramps climb or fall by 1 per quarter
    /// period.
    /// </summary>
    [Theory]
    [InlineData(WaveType.Sine, Coupling.VELBEBEX_DC, 0f, new[] { 1.41421f, 1.41421f, -1.41421f, -1.41421f })]
    [InlineData(WaveType.Sine, Coupling.VELBEBEX_DC, 0.5f, new[] { 1.91421f, 1.91421f, -0.91421f, -0.91421f })]
    [InlineData(WaveType.Sine, Coupling.VELBEBEX_AC, 0.5f, new[] { 1.41421f, 1.41421f, -1.41421f, -1.41421f })]
    [InlineData(WaveType.Square, Coupling.VELBEBEX_DC, 0f, new[] { 2f, 2f, -2f, -2f })]
    [InlineData(WaveType.Triangle, Coupling.VELBEBEX_DC, 0f, new[] { -1f, 1f, 1f, -1f })]
    [InlineData(WaveType.RampUp, Coupling.VELBEBEX_DC, 0f, new[] { -1.5f, -0.5f, 0.5f, 1.5f })]
    [InlineData(WaveType.RampDown, Coupling.VELBEBEX_DC, 0f, new[] { 1.5f, 0.5f, -0.5f, -1.5f })]
    [InlineData(WaveType.Arbitrary, Coupling.VELBEBEX_DC, 0f, new[] { 2f, 2f, -1.99902f, -1.99902f })]
    [InlineData(WaveType.DCVoltage, Coupling.VELBEBEX_DC, 0f, new[] { 1f, 1f, 1f, 1f })]
    [InlineData(WaveType.DCVoltage, Coupling.VELBEBEX_AC, 0f, new[] { 0f, 0f, 0f, 0f })]
    public void ShapesAtKnownPhases(WaveType shape, Coupling coupling, float offset, float[] expected)
    {
        SignalGenerator generator = new SignalGenerator();
        try
        {
            generator.SetRunning(true);
            generator.SetCoupling(coupling);
            Assert.True(shape == WaveType.Arbitrary
                ? generator.SetCustomWaveform(125f, 2f, offset, new short[] { 4095, 0 })
                : generator.SetWaveform(125f, 2f, offset, shape));
            List<float> values = Stream(generator, new ChannelState(L.Channel.ChannelA, true, L.RangeSetting.Range2V));
            // At π/4, 3π/4, 5π/4 and 7π/4, away from the shapes' edges.
            for (int index = 0; index < 4; index++)
            {
                // values[2k+1] is the sample at phase (2k+1)π/4. It is compared to four decimal
                // places.
                Assert.Equal(expected[index], values[2 * index + 1], 4);
            }
        }
        finally
        {
            generator.Stop();
        }
    }

    [Theory]
    [InlineData(-1f, 1f, 0f)]
    [InlineData(2E+11f, 1f, 0f)]
    [InlineData(100f, 0f, 0f)]
    [InlineData(100f, 101f, 0f)]
    [InlineData(100f, 1f, -101f)]
    [InlineData(100f, 1f, 101f)]
    public void OutOfRangeSettingsAreRefused(float frequency, float amplitude, float offset)
    {
        SignalGenerator generator = new SignalGenerator();
        try
        {
            generator.SetRunning(true);
            // Each refused call must leave the frequency at 0: a negative or huge frequency, an
            // amplitude of 0 or 101, or an offset of ±101.
            Assert.False(generator.SetWaveform(frequency, amplitude, offset, WaveType.Sine));
            Assert.False(generator.SetCustomWaveform(frequency, amplitude, offset, new short[] { 0 }));
            Assert.Equal(0f, generator.GetFrequency());
        }
        finally
        {
            generator.Stop();
        }
    }

    [Fact]
    public void StoppedGeneratorStoresNothingAndGivesScaledNoise()
    {
        SignalGenerator generator = new SignalGenerator();
        try
        {
            // SetWaveform succeeds even though the generator is not running, yet the frequency
            // stays 0.
            Assert.True(generator.SetWaveform(100f, 1f, 0f, WaveType.Sine));
            Assert.Equal(0f, generator.GetFrequency());
            ChannelState window = new ChannelState(L.Channel.ChannelA, true, L.RangeSetting.Range2V);
            window.Scale = 50f;
            List<bool> last = new List<bool>();
            generator.AddSampleWriter((value, flush) => { last.Add(flush); return true; });
            List<float> values = Stream(generator, window);
            // All eight samples go through the writer, and only the last carries the final flag.
            Assert.Equal(new[] { false, false, false, false, false, false, false, true }, last);
            for (int index = 0; index < 8; index++)
            {
                // With Scale 50, each value is half the noise-table entry at its index.
                Assert.Equal(NoiseGenerator.Instance.GetTableValue((ulong)index) * 0.5f, values[index], 5);
            }
            // The noise table repeats every 1048576 entries.
            Assert.Equal(NoiseGenerator.Instance.GetTableValue(5), NoiseGenerator.Instance.GetTableValue(5 + 1048576));
        }
        finally
        {
            generator.Stop();
        }
    }
}
