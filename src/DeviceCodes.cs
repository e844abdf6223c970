/// <summary>
/// Maps a unit id to the handle the host's callbacks receive; the unit id is the handle.
/// </summary>
internal static class DeviceCodes
{
    public static short GetHandle(short id)
    {
        return id;
    }
}
