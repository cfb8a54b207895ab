/// <summary>
/// Hue bridge application key material. Never print user or client key.
/// </summary>
internal class Credentials
{
    /// <summary>
    /// Every property starts as an empty string, never null, until assigned.
    /// </summary>
    public string Ip { get; set; } = "";
    public string Username { get; set; } = "";
    public string ClientKey { get; set; } = "";
    public string BridgeId { get; set; } = "";
}
