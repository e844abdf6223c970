/*
 * Hands out ids 1 to 4 from a static list shared by all callers, returning 0 once all four are
 * taken; ReleaseId makes an id available again.
 */
using System;
using System.Collections.Generic;

internal class IdPool
{   
    private static readonly List<short> _usedIds = new List<short>();

    public static short AcquireId()
    {
        short result = 0;
        while ((result = (short)(result += 1)) <= 4) 
        {
            if (!_usedIds.Contains(result))
            {
                _usedIds.Add(result);
                return result;
            }
        }

        return 0;
    }

    public static void ReleaseId(short id)
    {
        _usedIds.Remove(id);
    }
}
