using Zallato.ClientWS.Models;

namespace Zallato.ClientWS.Configuration;

/// <summary>
/// Bound from the settings file by ConfigurationLoader; each section defaults to an empty instance
/// so a missing JSON section does not leave it null.
/// </summary>
public class ClientConfiguration
{
    public ServerConfiguration Server { get; set; }
        = new();

    public CredentialsConfiguration Credentials { get; set; }
        = new();

    public List<TunnelConfiguration> Tunnels { get; set; }
        = new();
}

public class ServerConfiguration
{
    public string Url { get; set; } = "";
}

public class CredentialsConfiguration
{
    public string Email { get; set; } = "";

    public string Password { get; set; } = "";
}
