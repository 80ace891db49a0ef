/// <summary>
/// Release manifest: version, game path, file entries and an internal legacy flag.
/// </summary>
public class Release
{
    public long version;
    public string game;
    public Entry[] files;
    internal bool legacy;
}
