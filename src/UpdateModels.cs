/*
 * JSON shapes read by UpdateService and LibraryService: the settings resource, the signed envelope
 * and the release notice inside it.
 */

public class UpdateSettings
{
    public string ManifestUrl { get; set; }
    public string PublicKey { get; set; }
}

public class UpdateEnvelope
{
    public string Payload { get; set; }
    public string Signature { get; set; }
}

public class UpdateRelease
{
    public string Version { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }
    public string Url { get; set; }
    public string Notes { get; set; }
}
