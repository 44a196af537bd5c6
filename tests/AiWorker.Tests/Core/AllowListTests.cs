/*
 * Checks AllowList, which turns a typed firewall entry (a single address, a CIDR subnet, an
 * address range or LocalSubnet) either into the token a firewall rule takes or into a Polish
 * error. It also tests whether an address falls inside a subnet or range entry.
 */
using AiWorker.Core.Network;

namespace AiWorker.Tests.Core;

public sealed class AllowListTests
{
    /// <summary>
    /// Normalize trims spaces, clears the host bits of a subnet (.77/24 becomes .0/24), drops
    /// spaces around a range dash and fixes the case of LocalSubnet.
    /// </summary>
    [Theory]
    [InlineData(" 192.168.1.25 ", "192.168.1.25")]
    [InlineData("192.168.1.77/24", "192.168.1.0/24")]
    [InlineData("192.168.1.10 - 192.168.1.60", "192.168.1.10-192.168.1.60")]
    [InlineData("localsubnet", "LocalSubnet")]
    public void Accepted_forms_give_the_firewall_token(string input, string token)
    {
        var r = AllowList.Normalize(input);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(token, r.Value);
    }

    [Fact]
    public void Only_an_address_inside_a_subnet_or_range_entry_is_covered()
    {
        // The server console's "przez podsieć/zakres" mark for a recently seen client.
        Assert.True(AllowList.Covers("192.168.1.0/24", "192.168.1.40") && AllowList.Covers("10.0.0.10-10.0.0.20", "10.0.0.15"));
        // Addresses outside the subnet and outside the range are not covered.
        Assert.False(AllowList.Covers("192.168.1.0/24", "172.16.5.9") || AllowList.Covers("10.0.0.10-10.0.0.20", "172.16.5.9"));
    }

    /// <summary>
    /// Each case is matched on a fragment of the error: blank input, a non-address, an octet over
    /// 255, too few octets, a prefix over 32 or a missing one, and a range whose end comes before
    /// its start.
    /// </summary>
    [Theory]
    [InlineData("  ", "Wpisz adres")]
    [InlineData("(jeszcze brak)", "nie jest adresem IPv4")]
    [InlineData("192.168.1.256", "nie jest adresem IPv4")]
    [InlineData("10.1", "nie jest adresem IPv4")]
    [InlineData("10.0.0.0/33", "prefiksu")]
    [InlineData("10.0.0.0/", "prefiksu")]
    [InlineData("10.0.0.9-10.0.0.1", "odwrócony")]
    public void Bad_input_gives_a_Polish_error(string input, string error)
    {
        var r = AllowList.Normalize(input);
        Assert.False(r.Ok);
        Assert.Contains(error, r.Error);
    }
}
