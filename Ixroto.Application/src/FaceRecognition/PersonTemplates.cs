/*
 * Converts a user's face descriptors to bytes and back. ToBytes writes a version byte, then the
 * descriptor count and length as 32-bit integers, then every float in descriptor order. FromBytes
 * checks the version and the exact size before copying each descriptor out.
 */
namespace Ixroto.Application.FaceRecognition;

/// <summary>
/// The face descriptors enrolled for one user. ToBytes/FromBytes give the stored form: a version
/// byte, the descriptor count and length, then the floats, little-endian.
/// </summary>
public sealed class PersonTemplates
{
    private const byte FormatVersion = 1;

    public PersonTemplates(Guid userId, List<float[]> descriptors)
    {
        UserId = userId;
        Descriptors = descriptors;
    }

    public Guid UserId { get; }

    public List<float[]> Descriptors { get; }

    public byte[] ToBytes()
    {
        // An empty list is stored with length 0, giving 9 bytes.
        var length = Descriptors.Count == 0 ? 0 : Descriptors[0].Length;
        if (Descriptors.Any(d => d.Length != length))
        {
            throw new InvalidOperationException("All face descriptors must have the same length.");
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(FormatVersion);
        writer.Write(Descriptors.Count);
        writer.Write(length);
        foreach (var value in Descriptors.SelectMany(d => d))
        {
            writer.Write(value);
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Throws InvalidDataException when the bytes are not in the stored form.</summary>
    public static PersonTemplates FromBytes(Guid userId, byte[] data)
    {
        // The 9-byte header is the version at offset 0, the count at 1 and the length at 5.
        if (data.Length < 9 || data[0] != FormatVersion)
        {
            throw new InvalidDataException("Unknown face template format.");
        }

        var count = BitConverter.ToInt32(data, 1);
        var length = BitConverter.ToInt32(data, 5);
        // Long arithmetic keeps count × length × 4 from overflowing. For example, 2 descriptors of
        // 3776 floats need exactly 9 + 30208 = 30217 bytes.
        if (count < 0 || length < 0 || data.Length != 9 + (long)count * length * sizeof(float))
        {
            throw new InvalidDataException("Face template data is truncated or corrupt.");
        }

        var descriptors = new List<float[]>(count);
        for (var i = 0; i < count; i++)
        {
            var descriptor = new float[length];
            // Descriptor i starts after the header and i earlier descriptors of length × 4 bytes
            // each.
            Buffer.BlockCopy(data, 9 + i * length * sizeof(float), descriptor, 0, length * sizeof(float));
            descriptors.Add(descriptor);
        }

        return new PersonTemplates(userId, descriptors);
    }
}
