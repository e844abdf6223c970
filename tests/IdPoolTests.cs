/*
 * Checks that IdPool hands out ids 1 to 4 lowest first, gives 0 when full and reuses a released
 * id.
 */
using Xunit;

public class IdPoolTests
{
    [Fact]
    public void HandsOutTheLowestFreeIdOfFour()
    {
        for (short id = 1; id <= 4; id++)
        {
            Assert.Equal(id, IdPool.AcquireId());
        }
        Assert.Equal(0, IdPool.AcquireId());
        IdPool.ReleaseId(2);
        Assert.Equal(2, IdPool.AcquireId());
        for (short id = 1; id <= 4; id++)
        {
            IdPool.ReleaseId(id);
        }
    }
}
