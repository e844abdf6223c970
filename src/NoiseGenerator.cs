/*
 * Precomputes 1,048,576 fractal noise values once, in the static constructor of a single shared
 * instance, and serves them by wrapped index. Each entry sums interpolated, smoothed hash noise
 * over four octaves, and each octave has its own hash constants, frequency and weight.
 * SignalGenerator hands this instance to each window as its sample series. NextRandomIndex gives a
 * random position inside the table.
 */
using System;

public class NoiseGenerator
{
    public static readonly NoiseGenerator Instance;

    private double seed;

    private int[] frequencies;

    private float[] amplitudes;

    private float persistence;

    private int octaves;

    private HashParams[] hashParams = new HashParams[]
    {
        new HashParams(15731, 789227, 1316196209),
        new HashParams(15733, 789311, 1337195521),
        new HashParams(15737, 789323, 1337195527),
        new HashParams(15749, 789343, 1358208613),
        new HashParams(15767, 789367, 1379256029),
        new HashParams(15773, 789443, 1400305337),
        new HashParams(15787, 813503, 1484670157),
        new HashParams(15791, 812540, 1590425983)
    };

    private readonly int tableSize = 1048576;

    private float[] table;

    private Random random = new Random();

    static NoiseGenerator()
    {
        Instance = new NoiseGenerator();
    }

    private NoiseGenerator()
    {
        this.seed = this.random.NextDouble();
        this.persistence = 0.25f;
        this.octaves = 6;
        this.table = new float[this.tableSize];
        this.frequencies = new int[this.octaves];
        this.amplitudes = new float[this.octaves];
        // Only octaves 2 to 5 are filled. Frequencies 2 << (octave + 2) give 32, 64, 128 and 256,
        // and amplitudes 0.25^octave run from 0.0625 down to about 0.00098; entries 0 and 1 stay
        // zero.
        for (int octave = 2; octave < this.octaves; octave++)
        {
            this.frequencies[octave] = 2 << octave + 2;
            this.amplitudes[octave] = (float)Math.Pow((double)this.persistence, (double)octave);
        }
        for (int index = 0; index < this.table.Length; index++)
        {
            // Each entry gets a fresh random scale in [0, 1), which multiplies the index to give
            // the noise position x.
            this.table[index] = (float)this.FractalNoise(index, this.random.NextDouble());
        }
    }

    public double HashNoise(int octave, long x)
    {
        // Shift binds looser than addition and xor looser than shift, so this computes
        // (((long)seed + x) << 13) ^ x.
        x = (long)this.seed + x << 13 ^ x;
        // The 31-bit mask keeps the value in [0, 2^31 - 1]. Dividing by 2^30 and subtracting from
        // 1 then puts the result in (-1, 1].
        return 1.0 - (x * (x * x * this.hashParams[octave].GetPrimeX() + this.hashParams[octave].GetPrimeY()) + this.hashParams[octave].GetPrimeZ() & 2147483647L) / 1.073741824E+09;
    }

    public double SmoothedNoise(int octave, float x)
    {
        // Weights the cell by one half and its two neighbours by one quarter each, so the weights
        // sum to 1.
        return this.HashNoise(octave, (long)((int)x)) / 2.0 + this.HashNoise(octave, (long)((int)(x - 1f))) / 4.0 + this.HashNoise(octave, (long)((int)x + 1)) / 4.0;
    }

    public double Lerp(double from, double to, double amount)
    {
        return from * (1.0 - amount) + to * amount;
    }

    public double CosineInterp(double from, double to, double amount)
    {
        double angle = amount * 3.141592653589793;
        double weight = (1.0 - Math.Cos(angle)) * 0.5;
        return from * (1.0 - weight) + to * weight;
    }

    public double InterpolatedNoise(int octave, float x)
    {
        int whole = (int)x;
        // For x = 3.25 this blends the smoothed values at 3 and 4, with weight 0.25 on the second.
        double fraction = (double)x - (double)whole;
        double first = this.SmoothedNoise(octave, (float)whole);
        double second = this.SmoothedNoise(octave, (float)(whole + 1));
        return this.Lerp(first, second, fraction);
    }

    public float GetTableValue(ulong index)
    {
        // Any index wraps, so 1,048,577 reads the same entry as 1.
        return table[index % (ulong)(long)this.tableSize];
    }

    private double FractalNoise(int index, double scale)
    {
        float x = (float)(scale * (double)index);
        double total = 0.0;
        for (int octave = 2; octave < this.octaves; octave++)
        {
            total += this.InterpolatedNoise(octave, x * this.frequencies[octave]) * (double)this.amplitudes[octave];
        }
        return total;
    }

    internal struct HashParams
    {
        private int primeX;
        private int primeY;
        private int primeZ;

        public HashParams(int x, int y, int z)
        {
            this.primeX = x;
            this.primeY = y;
            this.primeZ = z;
        }

        public int GetPrimeX()
        {
            return this.primeX;
        }

        public int GetPrimeY()
        {
            return this.primeY;
        }

        public int GetPrimeZ()
        {
            return this.primeZ;
        }
    }

    public ulong NextRandomIndex()
    {
        // NextDouble is below 1, so the result is always below the table size.
        return (ulong)(random.NextDouble() * tableSize);
    }
}
