namespace Ixroto.Application.FaceRecognition;

/// <summary>
/// A face cut out of a gray camera frame (one byte per pixel, rows top to bottom) and scaled to a
/// Size × Size square, the form LbphModel reads.
/// </summary>
public static class GrayFace
{
    public const int Size = 64;

    /// <summary>
    /// Crops the box (which may reach past the frame's edges; those pixels repeat the edge) and
    /// scales it bilinearly to Size × Size. Throws ArgumentException for an empty box, a box
    /// wholly outside the frame or a frame shorter than its size.
    /// </summary>
    public static byte[] ExtractFace(byte[] grayFrame, int frameWidth, int frameHeight, int left, int top, int width, int height)
    {
        if (frameWidth <= 0 || frameHeight <= 0 || grayFrame.Length < frameWidth * frameHeight)
        {
            throw new ArgumentException("The gray frame is smaller than its stated size.", nameof(grayFrame));
        }

        if (width < 2 || height < 2 || left >= frameWidth || top >= frameHeight || left + width <= 0 || top + height <= 0)
        {
            throw new ArgumentException("The face box is empty or outside the frame.");
        }

        var face = new byte[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            var sy = top + (y + 0.5) * height / Size - 0.5;
            for (var x = 0; x < Size; x++)
            {
                var sx = left + (x + 0.5) * width / Size - 0.5;
                face[y * Size + x] = Sample(grayFrame, frameWidth, frameHeight, sx, sy);
            }
        }

        return face;
    }

    /// <summary>
    /// Spreads the face's brightness over the full 0-255 range in place, so the same face under
    /// dim and bright light gives close descriptors. A face of one flat shade is left as it is.
    /// </summary>
    public static void EqualizeHistogram(byte[] face)
    {
        var histogram = new int[256];
        foreach (var value in face)
        {
            histogram[value]++;
        }

        var cdf = new int[256];
        var running = 0;
        for (var i = 0; i < 256; i++)
        {
            running += histogram[i];
            cdf[i] = running;
        }

        var cdfMin = cdf.First(c => c > 0);
        var range = face.Length - cdfMin;
        if (range <= 0)
        {
            return;
        }

        for (var i = 0; i < face.Length; i++)
        {
            face[i] = (byte)Math.Round((cdf[face[i]] - cdfMin) * 255.0 / range);
        }
    }

    private static byte Sample(byte[] frame, int width, int height, double x, double y)
    {
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        var x0 = (int)x;
        var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, width - 1);
        var y1 = Math.Min(y0 + 1, height - 1);
        var fx = x - x0;
        var fy = y - y0;
        var top = frame[y0 * width + x0] * (1 - fx) + frame[y0 * width + x1] * fx;
        var bottom = frame[y1 * width + x0] * (1 - fx) + frame[y1 * width + x1] * fx;
        return (byte)Math.Round(top * (1 - fy) + bottom * fy);
    }
}
