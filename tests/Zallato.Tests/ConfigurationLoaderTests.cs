using Xunit;
using Zallato.ClientWS.Configuration;

namespace Zallato.Tests;

public class ConfigurationLoaderTests
{
    private const string ValidTunnel =
        """{"TunnelId":1,"PublicPort":9000,"TargetHost":"localhost","TargetPort":8000}""";

    private static ClientConfiguration LoadJson(string json)
    {
        string fileName = Guid.NewGuid() + ".json";

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, fileName), json);

        return ConfigurationLoader.Load(fileName);
    }

    [Fact]
    public void Load_ReadsFileNextToExecutable()
    {
        ClientConfiguration configuration = LoadJson("""
            {
              "server": { "url": "ws://localhost:5000/" },
              "tunnels": [
                { "tunnelId": 1, "publicPort": 9000, "targetHost": "localhost", "targetPort": 8000 },
                { "TUNNELID": 2, "PUBLICPORT": 9001, "TARGETHOST": "127.0.0.1", "TARGETPORT": 8001 }
              ]
            }
            """);

        Assert.Equal("ws://localhost:5000/", configuration.Server.Url);
        Assert.Equal(
            [(1, 9000, "localhost", 8000), (2, 9001, "127.0.0.1", 8001)],
            configuration.Tunnels.Select(t => (t.TunnelId, t.PublicPort, t.TargetHost, t.TargetPort))
        );
    }

    [Fact]
    public void Load_MissingFileThrows()
    {
        Assert.Throws<FileNotFoundException>(() => ConfigurationLoader.Load(Guid.NewGuid() + ".json"));
    }

    [Theory]
    [InlineData(" ", "[" + ValidTunnel + "]", "URL del ServerWS non configurato.")]
    [InlineData("ws://localhost:5000/", "[]", "Nessun tunnel configurato.")]
    [InlineData("ws://localhost:5000/", """[{"TunnelId":0,"PublicPort":9000,"TargetHost":"localhost","TargetPort":8000}]""", "TunnelId non valido.")]
    [InlineData("ws://localhost:5000/", """[{"TunnelId":1,"PublicPort":0,"TargetHost":"localhost","TargetPort":8000}]""", "Porta pubblica non valida: 0")]
    [InlineData("ws://localhost:5000/", """[{"TunnelId":1,"PublicPort":65536,"TargetHost":"localhost","TargetPort":8000}]""", "Porta pubblica non valida: 65536")]
    [InlineData("ws://localhost:5000/", """[{"TunnelId":1,"PublicPort":9000,"TargetHost":" ","TargetPort":8000}]""", "TargetHost non configurato per il tunnel 1.")]
    [InlineData("ws://localhost:5000/", """[{"TunnelId":1,"PublicPort":9000,"TargetHost":"localhost","TargetPort":0}]""", "Porta interna non valida per il tunnel 1: 0")]
    [InlineData("ws://localhost:5000/", """[{"TunnelId":1,"PublicPort":9000,"TargetHost":"localhost","TargetPort":65536}]""", "Porta interna non valida per il tunnel 1: 65536")]
    public void Load_RejectsBrokenRule(string url, string tunnels, string message)
    {
        Exception error = Assert.Throws<Exception>(() =>
            LoadJson($$"""{"Server":{"Url":"{{url}}"},"Tunnels":{{tunnels}}}""")
        );

        Assert.Equal(message, error.Message);
    }
}
