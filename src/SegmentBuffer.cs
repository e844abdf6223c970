using Velbebex.Common.DalDefinitions;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

/// <summary>
/// The `SegmentBuffer` class represents a buffer that stores multiple segments of equal sizes.
/// </summary>
public class SegmentBuffer
{
    /// <summary>
    ///     MaxSegments must be less than available number of segments
    ///     which is also dependent upon concurrent channels in use.
    /// </summary>
    private readonly uint maxSegments;

    /// <summary>
    ///     MemorySize must be less than available memory in allocation
    ///     unit size which is equivalent to the amount of memory
    ///     available per resolution.
    /// </summary>
    private readonly uint memorySize;

    private readonly L.SegmentKind kind;
    private Segment[] segments;
    private uint activeSegment;

    public SegmentBuffer(uint memorySize, uint maxSegments, L.SegmentKind type)
    {
        ActiveSegment = 0;
        this.maxSegments = maxSegments;
        this.memorySize = memorySize;
        segments = null;
        kind = type;

        int maxSamples;
        // Every buffer starts with one segment, so the indexers work before any outside Allocate
        // call. The sample count from this call is not used.
        Allocate(1, out maxSamples);
    }

    /// <summary>
    /// Allocates the specified number of segments and divides the buffer into that many blocks.
    /// </summary>
    /// <param name="segments">The number of segments to allocate.</param>
    /// <param name="maxSamples">The maximum number of samples that can fit in each segment.</param>
    /// <returns>A StandardDriverStatusCode indicating the success or failure of the allocation.</returns>
    public StandardDriverStatusCode Allocate(uint segments, out int maxSamples)
    {
        maxSamples = 0;
        // When the count is over the limit, the current segments and active index stay as they are
        // and maxSamples stays 0.
        if (segments > maxSegments)
            return StandardDriverStatusCode.VELBEBEX_TOO_MANY_SEGMENTS;
        uint size = ComputeSegmentSize(segments);
        // This replaces the whole array, so earlier segments and their channel states and sample
        // buffers are dropped.
        this.segments = new Segment[segments];
        for (var index = 0; index < this.segments.Length; index++)
        {
            this.segments[index] = new Segment(size);
        }

        // The active index is reset because the old one may be past the end of the new, smaller
        // array.
        ActiveSegment = 0;
        maxSamples = (int)size;
        return StandardDriverStatusCode.VELBEBEX_OK;
    }

    public uint ComputeSegmentSize(uint segments)
    {
        // Example for Aligned kind: memorySize 10000 and 3 segments give 3333. That is 261 past a
        // 512 boundary, so padding is 251. Rounding up (3584 * 3 = 10752) would overrun, so size
        // drops to 3072.
        uint size = memorySize / segments;
        if (kind == L.SegmentKind.Aligned)
        {
            const uint alignment = 512u;
            var padding = alignment - size % alignment; // figure out buffer size
            bool fits = (size + padding) * segments <= memorySize; // ensure does not go over buffer
            if (fits)
            {
                size += padding;
            }
            else
            {
                size -= (alignment - padding);
            }
        }
        else
        {
            // Example for the other kind: 3 segments round up to 4, so size = memorySize / 4 -
            // 103, or 0 where that is negative.
            uint power = CeilLog2(segments);
            size = (uint)System.Math.Max(memorySize / System.Math.Pow(2, power) - 103, 0);
        }

        return size;
    }

    /// <summary>
    /// Returns the smallest power with 2^power &gt;= value, for example 1 -&gt; 0, 3 -&gt; 2 and 5
    /// -&gt; 3. An input of 0 also gives 0.
    /// </summary>
    private static byte CeilLog2(uint value)
    {
        byte power = 0;
        while ((uint)System.Math.Pow(2, power) < value)
            ++power;

        return power;
    }

    public void Release()
    {
        // After this, SegmentCount reports 0 and both indexers throw until Allocate is called
        // again.
        segments = null;
    }

    /// <summary>
    /// Gets the maximum number of segments in the buffer.
    /// </summary>
    /// <returns>The maximum number of segments in the buffer.</returns>
    public uint MaxSegments => maxSegments;

    /// <summary>
    /// Gets the number of segments in the buffer.
    /// </summary>
    /// <returns>The number of segments in the buffer.</returns>
    public uint SegmentCount => segments != null ? (uint)segments.Length : 0;

    public uint ActiveSegment
    {
        get { return activeSegment; }
        set { activeSegment = value; }
    }

    /// <summary>
    /// Makes the segment at the index the active one and returns it.
    /// </summary>
    public Segment SetActiveSegment(uint index)
    {
        ActiveSegment = index;
        return segments[index];
    }

    /// <summary>
    /// Clears the buffer of all contents.
    /// </summary>
    public void ResetSegments()
    {
        if (segments == null) // then we never created segments
            return;

        for (var index = 0; index < segments.Length; index++)
            segments[index].Clear();

        // The active index goes back to the first segment even though the segment count is
        // unchanged.
        ActiveSegment = 0;
    }

    /// <summary>
    /// Gives access to individual segments/buffers
    /// </summary>
    /// <param name="index">The index of the segment/buffer to retrieve.</param>
    /// <returns>The segment/buffer at the specified index.</returns>
    public Segment this[int index] => segments[index];

    /// <summary>
    /// Gives access to individual segments/buffers
    /// </summary>
    /// <param name="index">The index of the segment/buffer to retrieve.</param>
    /// <returns>The segment/buffer at the specified index.</returns>
    public Segment this[uint index] => segments[index];
}
