/// <summary>
/// Pairs a release with its integer format number.
/// </summary>
public class ReleaseEnvelope
{
    public int format;
    public Release release;
}
