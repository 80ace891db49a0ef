/// <summary>
/// One manifest file entry: relative path, hash text, size and seed flag.
/// </summary>
public class Entry
{
    public string path;
    public string sha256;
    public long size;
    public bool seed;
}
