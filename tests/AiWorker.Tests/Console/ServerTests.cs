/*
 * Exercises the server console's Server class against files placed under the test's data root:
 * engine.log for recent clients, engine.json for the listening port, and a netsh stub for the
 * firewall rule. The Collection attribute puts these tests in the AIWA_DATA_ROOT collection, and
 * xUnit never runs tests of one collection in parallel, so they do not collide over the shared
 * data-root setting.
 */
using AiWorker.ServerConsole;

namespace AiWorker.Tests.Console;

[Collection("AIWA_DATA_ROOT")]
public sealed class ServerTests : DataRootTest
{
    [Fact]
    public void RecentClients_counts_the_clients_of_the_engine_log()
    {
        // Only request lines are counted: the startup line is ignored and the loopback client is
        // left out, while the client with two requests gets count 2 and the time of its later
        // request.
        Directory.CreateDirectory(Path.Combine(Root, "logs"));
        File.WriteAllLines(Path.Combine(Root, "logs", "engine.log"),
        [
            "Listening on 0.0.0.0:11434 (version 0.0.0-stub)",
            "[GIN] 2025/01/31 - 14:05:09 | 200 |    1.234567ms |    192.168.1.25 | POST     \"/api/chat\"",
            "[GIN] 2025/01/31 - 14:07:00 | 200 |        1.2s |    192.168.1.40 | POST     \"/api/embed\"",
            "[GIN] 2025/01/31 - 15:00:00 | 200 |       3.1ms |    192.168.1.25 | POST     \"/api/chat\"",
            "[GIN] 2025/01/31 - 15:01:00 | 200 |       3.1ms |       127.0.0.1 | GET      \"/api/tags\"",
        ]);
        Assert.Equal([("192.168.1.25", new DateTime(2025, 1, 31, 15, 0, 0), 2), ("192.168.1.40", new DateTime(2025, 1, 31, 14, 7, 0), 1)],
            Server.RecentClients().ToList());
    }

    [Fact]
    public void Port_is_the_gateway_s_Listen_with_the_gateway_on_and_the_engine_s_OllamaListen_otherwise()
    {
        // With no engine.json the port falls back to 11434.
        Assert.Equal(11434, Server.Port);
        // With ClaudeGateway false the port comes from OllamaListen; set to true, it comes from
        // Listen.
        File.WriteAllText(Path.Combine(Root, "engine.json"), """{"OllamaListen":"127.0.0.1:11494","Listen":"127.0.0.1:11484","ClaudeGateway":false}""");
        Assert.Equal(11494, Server.Port);
        File.WriteAllText(Path.Combine(Root, "engine.json"), """{"OllamaListen":"127.0.0.1:11494","Listen":"127.0.0.1:11484","ClaudeGateway":true}""");
        Assert.Equal(11484, Server.Port);
    }

    [Fact]
    public void SaveAllowed_then_LoadAllowed_round_trips_through_netsh()
    {
        // The repository's netsh stub is found first on PATH and keeps its rules in rules.json, so
        // the test needs no real firewall.
        Env("PATH", Path.Combine(Repo, "stubs", "netsh") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Env("NETSH_STUB_STATE", Path.Combine(Root, "rules.json"));
        File.WriteAllText(Path.Combine(Root, "engine.json"), """{"Listen":"0.0.0.0:11500"}""");

        // Pierwszy zapis zakłada regułę na porcie silnika (bez bramki domyślny 11434), drugi zmienia jej adresy i port.
        Assert.Null(Server.SaveAllowed(["10.0.0.0/8"]));
        File.WriteAllText(Path.Combine(Root, "engine.json"), """{"OllamaListen":"0.0.0.0:11500"}""");
        // SaveAllowed returns null on success and a message on failure.
        Assert.Null(Server.SaveAllowed(["192.168.1.25", "192.168.1.10-192.168.1.60", "LocalSubnet"]));
        Assert.Equal(["192.168.1.25", "192.168.1.10-192.168.1.60", "LocalSubnet"], Server.LoadAllowed());
        // The rule's local port followed the second engine.json, 11500.
        Assert.Contains("\"localport\": \"11500\"", File.ReadAllText(Path.Combine(Root, "rules.json")));
        // An octet over 255 is rejected with an error that begins with the Polish message.
        Assert.StartsWith("Nie udało się zapisać reguły zapory", Server.SaveAllowed(["192.168.1.999"]));
    }
}
