namespace Ixroto.Application.Analytics;

/// <summary>
/// Counts people entering on the door camera's small gray frames. The frame is compared with a
/// slowly learnt background; each moving blob is tracked from frame to frame, and a blob whose
/// centre crosses the trip line from its left-hand to its right-hand side (looking from the
/// line's first point to its second) is one entry. Not thread-safe: one counter per camera loop.
/// </summary>
public sealed class VisitorCounter
{
    private const int DiffThreshold = 25;
    private const double MaxJump = 0.35;
    private const int MaxMissedFrames = 2;

    private readonly double x1;
    private readonly double y1;
    private readonly double x2;
    private readonly double y2;
    private readonly List<Track> tracks = [];
    private float[]? background;
    private int width;
    private int height;

    /// <summary>
    /// tripLine is x1, y1, x2, y2 as fractions of the frame (0-1). Null or fewer than four values
    /// take a line across the middle from left to right, so walking down the frame is an entry.
    /// </summary>
    public VisitorCounter(IReadOnlyList<double>? tripLine)
    {
        (x1, y1, x2, y2) = tripLine is { Count: >= 4 } line && (line[0] != line[2] || line[1] != line[3])
            ? (line[0], line[1], line[2], line[3])
            : (0d, 0.5, 1d, 0.5);
    }

    /// <summary>
    /// Takes the next frame (width × height bytes) and returns the entries it completed. The first
    /// frame, a frame of another size and a sudden change of most of the picture (lights, camera
    /// moved) only (re)learn the background and return 0.
    /// </summary>
    public int Feed(byte[] grayFrame, int width, int height)
    {
        if (width <= 0 || height <= 0 || grayFrame.Length < width * height)
        {
            throw new ArgumentException("The gray frame is smaller than its stated size.", nameof(grayFrame));
        }

        if (background is null || this.width != width || this.height != height)
        {
            Learn(grayFrame, width, height);
            return 0;
        }

        var size = width * height;
        var moving = new bool[size];
        var movingCount = 0;
        for (var i = 0; i < size; i++)
        {
            var value = grayFrame[i];
            if (Math.Abs(value - background[i]) > DiffThreshold)
            {
                moving[i] = true;
                movingCount++;
                background[i] += 0.005f * (value - background[i]);
            }
            else
            {
                background[i] += 0.05f * (value - background[i]);
            }
        }

        if (movingCount > size * 6 / 10)
        {
            Learn(grayFrame, width, height);
            return 0;
        }

        return CountCrossings(Blobs(moving, width, height, Math.Max(20, size / 200)));
    }

    /// <summary>Forgets the background and every tracked person, as for a new camera.</summary>
    public void Reset()
    {
        background = null;
        tracks.Clear();
    }

    private void Learn(byte[] grayFrame, int width, int height)
    {
        this.width = width;
        this.height = height;
        background = new float[width * height];
        for (var i = 0; i < background.Length; i++)
        {
            background[i] = grayFrame[i];
        }

        tracks.Clear();
    }

    /// <summary>Centres (as fractions of the frame) of the 4-connected moving areas of at least minArea pixels.</summary>
    private static List<(double X, double Y)> Blobs(bool[] moving, int width, int height, int minArea)
    {
        var blobs = new List<(double X, double Y)>();
        var seen = new bool[moving.Length];
        var queue = new Queue<int>();
        for (var start = 0; start < moving.Length; start++)
        {
            if (!moving[start] || seen[start])
            {
                continue;
            }

            long sumX = 0, sumY = 0;
            var area = 0;
            seen[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                int px = p % width, py = p / width;
                sumX += px;
                sumY += py;
                area++;
                Visit(p - 1, px > 0);
                Visit(p + 1, px < width - 1);
                Visit(p - width, py > 0);
                Visit(p + width, py < height - 1);
            }

            if (area >= minArea)
            {
                blobs.Add(((sumX / (double)area + 0.5) / width, (sumY / (double)area + 0.5) / height));
            }
        }

        return blobs;

        void Visit(int p, bool inside)
        {
            if (inside && moving[p] && !seen[p])
            {
                seen[p] = true;
                queue.Enqueue(p);
            }
        }
    }

    /// <summary>Matches blobs to tracks, nearest pairs first, and counts the crossings.</summary>
    private int CountCrossings(List<(double X, double Y)> blobs)
    {
        var pairs = new List<(int Track, int Blob, double Distance)>();
        for (var t = 0; t < tracks.Count; t++)
        {
            for (var b = 0; b < blobs.Count; b++)
            {
                var distance = Math.Sqrt(Math.Pow(tracks[t].X - blobs[b].X, 2) + Math.Pow(tracks[t].Y - blobs[b].Y, 2));
                if (distance <= MaxJump)
                {
                    pairs.Add((t, b, distance));
                }
            }
        }

        var trackUsed = new bool[tracks.Count];
        var blobUsed = new bool[blobs.Count];
        var entries = 0;
        foreach (var (t, b, _) in pairs.OrderBy(p => p.Distance))
        {
            if (trackUsed[t] || blobUsed[b])
            {
                continue;
            }

            trackUsed[t] = blobUsed[b] = true;
            var track = tracks[t];
            var (x, y) = blobs[b];
            var side = Side(x, y);
            if (track.Side < 0 && side > 0 && OnSegment((track.X + x) / 2, (track.Y + y) / 2))
            {
                entries++;
            }

            track.X = x;
            track.Y = y;
            track.Missed = 0;
            if (side != 0)
            {
                track.Side = side;
            }
        }

        for (var t = tracks.Count - 1; t >= 0; t--)
        {
            if (!trackUsed[t] && ++tracks[t].Missed > MaxMissedFrames)
            {
                tracks.RemoveAt(t);
            }
        }

        for (var b = 0; b < blobs.Count; b++)
        {
            if (!blobUsed[b])
            {
                tracks.Add(new Track { X = blobs[b].X, Y = blobs[b].Y, Side = Side(blobs[b].X, blobs[b].Y) });
            }
        }

        return entries;
    }

    /// <summary>+1 right of the line, -1 left of it, 0 on it (image y grows downwards).</summary>
    private int Side(double x, double y) => Math.Sign((x2 - x1) * (y - y1) - (y2 - y1) * (x - x1));

    /// <summary>Whether a point's projection falls within the line's two ends.</summary>
    private bool OnSegment(double x, double y)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var t = ((x - x1) * dx + (y - y1) * dy) / (dx * dx + dy * dy);
        return t is >= 0 and <= 1;
    }

    private sealed class Track
    {
        public double X;
        public double Y;
        public int Side;
        public int Missed;
    }
}
