using System;

/// <summary>
/// Tables of the table-based shapes in thousandths of a volt; each spans the 4π of phase that
/// ComputeSample maps onto it, centred on the middle entry.
/// </summary>
internal static class i
{
    private const int size = 1024;

    // Sinc
    internal static readonly int[] a = Table(x => x == 0.0 ? 1.0 : Math.Sin(x) / x);

    // Gaussian
    internal static readonly int[] b = Table(x => Math.Exp(-x * x / 2.0));

    // HalfSine
    internal static readonly int[] c = Table(x => Math.Max(0.0, Math.Sin(x)));

    // DCVoltage
    internal static readonly int[] d = Table(x => 1.0);

    private static int[] Table(Func<double, double> shape)
    {
        int[] table = new int[size];
        for (int index = 0; index < size; index++)
        {
            table[index] = (int)Math.Round(1000.0 * shape(4.0 * Math.PI * index / size - 2.0 * Math.PI));
        }
        return table;
    }
}
