using Zallato.ClientWS.Configuration;
using Zallato.ClientWS.Networking;

class Program
{
    static async Task Main(string[] args)
    {
        Console.Title = "Zallato ClientWS";

        Console.WriteLine("======================================");
        Console.WriteLine("      Zallato ClientWS v2.0");
        Console.WriteLine("======================================");
        Console.WriteLine();

        // The file is reloaded on every pass, so edits take effect at the next reconnect. A load
        // exception is not caught and ends the process.
        while (true)
        {
            ClientConfiguration configuration =
                ConfigurationLoader.Load("Zallato.ClientWS.json");

            Console.WriteLine("Tunnel configurati:");

            foreach (Zallato.ClientWS.Models.TunnelConfiguration tunnel
                in configuration.Tunnels)
            {
                Console.WriteLine(
                    $"  Tunnel {tunnel.TunnelId}: " +
                    $"{tunnel.PublicPort} -> " +
                    $"{tunnel.TargetHost}:{tunnel.TargetPort}"
                );
            }

            Console.WriteLine();

            TunnelClient client =
                new TunnelClient(
                    configuration.Server.Url,
                    configuration.Tunnels
                );

            // Returns when the server is unreachable or the session ends, and throws when a send
            // fails mid-session; all cases loop back after the pause.
            try
            {
                await client.RunAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore sessione: " + ex.Message);
            }

            // Fixed two-second pause keeps a down server from being retried in a tight loop.
            Thread.Sleep(2000);
        }
    }
}
