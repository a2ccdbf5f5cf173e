namespace Ixroto.Application.FaceRecognition;

/// <summary>
/// Local binary pattern histograms of a face: each pixel's 8 neighbours are compared with it, the
/// 58 "uniform" patterns (at most two 0/1 changes around the circle) get a bin each and all others
/// share one, and the histograms of a Grid × Grid split of the face, each scaled to sum 1, are
/// joined into the descriptor.
/// </summary>
public static class LbphModel
{
    public const int Grid = 8;
    private const int Bins = 59;

    private static readonly byte[] UniformBin = BuildUniformBins();

    /// <summary>The descriptor of a GrayFace.Size square face; Grid × Grid × 59 values.</summary>
    public static float[] ComputeDescriptor(byte[] face)
    {
        const int size = GrayFace.Size;
        if (face.Length != size * size)
        {
            throw new ArgumentException($"A face must be {size}×{size} pixels.", nameof(face));
        }

        var descriptor = new float[Grid * Grid * Bins];
        var counts = new int[Grid * Grid];
        const int inner = size - 2;
        for (var y = 1; y < size - 1; y++)
        {
            var cellRow = (y - 1) * Grid / inner;
            for (var x = 1; x < size - 1; x++)
            {
                var center = face[y * size + x];
                var code = 0;
                code |= (face[(y - 1) * size + x - 1] >= center ? 1 : 0) << 7;
                code |= (face[(y - 1) * size + x] >= center ? 1 : 0) << 6;
                code |= (face[(y - 1) * size + x + 1] >= center ? 1 : 0) << 5;
                code |= (face[y * size + x + 1] >= center ? 1 : 0) << 4;
                code |= (face[(y + 1) * size + x + 1] >= center ? 1 : 0) << 3;
                code |= (face[(y + 1) * size + x] >= center ? 1 : 0) << 2;
                code |= (face[(y + 1) * size + x - 1] >= center ? 1 : 0) << 1;
                code |= face[y * size + x - 1] >= center ? 1 : 0;

                var cell = cellRow * Grid + (x - 1) * Grid / inner;
                descriptor[cell * Bins + UniformBin[code]]++;
                counts[cell]++;
            }
        }

        for (var cell = 0; cell < counts.Length; cell++)
        {
            for (var bin = 0; bin < Bins; bin++)
            {
                descriptor[cell * Bins + bin] /= counts[cell];
            }
        }

        return descriptor;
    }

    /// <summary>
    /// Chi-square distance of two descriptors, averaged over the cells: 0 for equal faces, up to 2
    /// for faces with nothing in common.
    /// </summary>
    public static double Distance(float[] a, float[] b)
    {
        if (a.Length != b.Length)
        {
            throw new ArgumentException("Descriptors of different lengths cannot be compared.");
        }

        var sum = 0d;
        for (var i = 0; i < a.Length; i++)
        {
            var total = a[i] + b[i];
            if (total > 0)
            {
                var diff = a[i] - b[i];
                sum += diff * diff / total;
            }
        }

        return sum / Math.Max(1, a.Length / Bins);
    }

    private static byte[] BuildUniformBins()
    {
        var bins = new byte[256];
        byte next = 0;
        for (var code = 0; code < 256; code++)
        {
            var rotated = ((code << 1) | (code >> 7)) & 0xFF;
            var transitions = System.Numerics.BitOperations.PopCount((uint)(code ^ rotated));
            bins[code] = transitions <= 2 ? next++ : (byte)(Bins - 1);
        }

        return bins;
    }
}
