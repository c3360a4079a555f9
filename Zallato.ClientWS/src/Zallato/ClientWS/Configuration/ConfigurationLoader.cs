using System.Net;
using System.Text.Json;

namespace Zallato.ClientWS.Configuration;

public static class ConfigurationLoader
{
    /// <summary>
    /// Reads the file next to the executable, not the working directory, and throws on a missing
    /// file, a null result or any rule broken in Validate.
    /// </summary>
    public static ClientConfiguration Load(
        string fileName)
    {
        string path = Path.Combine(
            AppContext.BaseDirectory,
            fileName
        );

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "File di configurazione non trovato: " + path
            );
        }

        string json = File.ReadAllText(path);

        // Case-insensitive names let the JSON use "url" or "Url" alike.
        ClientConfiguration? configuration =
            JsonSerializer.Deserialize<ClientConfiguration>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }
            );

        if (configuration == null)
        {
            throw new Exception(
                "Impossibile leggere la configurazione."
            );
        }

        Validate(configuration);

        return configuration;
    }

    /// <summary>
    /// Checks only what TunnelClient later casts to ushort: ids above zero and ports in 1..65535.
    /// TunnelId is not range-checked above, so a value over 65535 would wrap when cast.
    /// </summary>
    private static void Validate(
        ClientConfiguration configuration)
    {
        if (configuration.Server == null ||
            string.IsNullOrWhiteSpace(
                configuration.Server.Url))
        {
            throw new Exception(
                "URL del ServerWS non configurato."
            );
        }

        // An empty tunnel list is rejected because the client would register nothing.
        if (configuration.Tunnels == null ||
            configuration.Tunnels.Count == 0)
        {
            throw new Exception(
                "Nessun tunnel configurato."
            );
        }

        // Duplicate TunnelIds are not caught here; TunnelClient's ToDictionary throws on them.
        foreach (Models.TunnelConfiguration tunnel
            in configuration.Tunnels)
        {
            if (tunnel.TunnelId <= 0)
            {
                throw new Exception(
                    "TunnelId non valido."
                );
            }

            if (tunnel.PublicPort <= 0 ||
                tunnel.PublicPort > IPEndPoint.MaxPort)
            {
                throw new Exception(
                    $"Porta pubblica non valida: {tunnel.PublicPort}"
                );
            }

            if (string.IsNullOrWhiteSpace(tunnel.TargetHost))
            {
                throw new Exception(
                    $"TargetHost non configurato per il tunnel {tunnel.TunnelId}."
                );
            }

            if (tunnel.TargetPort <= 0 ||
                tunnel.TargetPort > IPEndPoint.MaxPort)
            {
                throw new Exception(
                    $"Porta interna non valida per il tunnel {tunnel.TunnelId}: {tunnel.TargetPort}"
                );
            }
        }
    }
}
