namespace Zallato.ClientWS.Models;

/// <summary>
/// One tunnel: traffic on PublicPort at the server is carried to TargetHost:TargetPort on the
/// client side.
/// </summary>
public class TunnelConfiguration
{
    public int TunnelId { get; set; }

    public int PublicPort { get; set; }

    public string TargetHost { get; set; } = "";

    public int TargetPort { get; set; }
}
