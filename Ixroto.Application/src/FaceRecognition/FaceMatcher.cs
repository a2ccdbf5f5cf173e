namespace Ixroto.Application.FaceRecognition;

/// <summary>
/// Finds who a face descriptor belongs to among the enrolled people: the person with the nearest
/// of their descriptors (LbphModel.Distance), if that is within the threshold.
/// </summary>
public sealed class FaceMatcher
{
    /// <summary>The distance up to which a face counts as the enrolled person.</summary>
    public const double DefaultThreshold = 0.35;

    private readonly double threshold;

    /// <summary>A null threshold takes DefaultThreshold.</summary>
    public FaceMatcher(double? threshold)
    {
        this.threshold = threshold ?? DefaultThreshold;
    }

    /// <summary>
    /// The matching person's templates, or null for a stranger. Descriptors of another length (an
    /// older template format) are skipped.
    /// </summary>
    public PersonTemplates? Identify(float[] descriptor, IReadOnlyList<PersonTemplates> enrolled)
    {
        PersonTemplates? best = null;
        var bestDistance = double.MaxValue;
        foreach (var person in enrolled)
        {
            foreach (var template in person.Descriptors)
            {
                if (template.Length != descriptor.Length)
                {
                    continue;
                }

                var distance = LbphModel.Distance(descriptor, template);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = person;
                }
            }
        }

        return bestDistance <= threshold ? best : null;
    }
}
