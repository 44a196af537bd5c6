using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AiWorker.Core.Network;

/// <summary>
/// Wpisy listy dozwolonych komputerów w postaci, jaką przyjmuje Zapora Windows (RemoteAddresses):
/// pojedynczy adres IPv4, podsieć CIDR, zakres „od-do” albo „LocalSubnet”.
/// Plik kompilowany także do konsoli serwera (net48), więc bez API nowszych niż .NET Framework.
/// </summary>
public static class AllowList
{
    /// <summary>Wynik walidacji: <see cref="Value"/> to kanoniczny wpis zapory, przy błędzie <see cref="Error"/>.</summary>
    public sealed class Result
    {
        private Result(bool ok, string value, string error) { Ok = ok; Value = value; Error = error; }
        public bool Ok { get; }
        public string Value { get; }
        public string Error { get; }
        internal static Result Valid(string value) => new Result(true, value, "");
        internal static Result Invalid(string error) => new Result(false, "", error);
    }

    public static Result Normalize(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return Result.Invalid("Wpisz adres IP, podsieć lub zakres.");
        if (string.Equals(s, "LocalSubnet", StringComparison.OrdinalIgnoreCase)) return Result.Valid("LocalSubnet");

        var slash = s.IndexOf('/');
        if (slash >= 0)
        {
            if (!TryParse(s.Substring(0, slash), out var network)) return NotAddress(s.Substring(0, slash));
            var bits = s.Substring(slash + 1).Trim();
            var prefix = bits.Length > 0 && bits.Length <= 2 && bits.All(IsDigit) ? int.Parse(bits) : -1;
            if (prefix < 0 || prefix > 32)
                return Result.Invalid("Długość prefiksu podsieci musi być liczbą od 0 do 32 (np. 192.168.1.0/24).");
            // Zapora zapisuje podsieć od adresu sieci, więc bity hosta są zerowane.
            return Result.Valid(Format(network & Mask(prefix)) + "/" + prefix);
        }

        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            if (!TryParse(s.Substring(0, dash), out var from)) return NotAddress(s.Substring(0, dash));
            if (!TryParse(s.Substring(dash + 1), out var to)) return NotAddress(s.Substring(dash + 1));
            if (from > to) return Result.Invalid("Zakres jest odwrócony – pierwszy adres musi być mniejszy od drugiego.");
            return Result.Valid(Format(from) + "-" + Format(to));
        }

        return TryParse(s, out var single) ? Result.Valid(Format(single)) : NotAddress(s);
    }

    private static Result NotAddress(string text) =>
        Result.Invalid("„" + text.Trim() + "” nie jest adresem IPv4 (np. 192.168.1.25, 192.168.1.0/24 lub 192.168.1.10-192.168.1.60).");

    /// <summary>Dokładnie cztery liczby 0–255 rozdzielone kropkami (IPAddress.TryParse przyjmuje też „1” czy „10.1”).</summary>
    private static bool TryParse(string text, out uint address)
    {
        address = 0;
        var parts = text.Trim().Split('.');
        if (parts.Length != 4) return false;
        foreach (var p in parts)
        {
            if (p.Length == 0 || p.Length > 3 || !p.All(IsDigit)) return false;
            var b = int.Parse(p);
            if (b > 255) return false;
            address = (address << 8) | (uint)b;
        }
        return true;
    }

    /// <summary>Czy wpis listy – podsieć CIDR, zakres „od-do” albo LocalSubnet (podsieci kart tego serwera) – obejmuje adres IPv4 ip.</summary>
    public static bool Covers(string entry, string ip)
    {
        var e = Normalize(entry).Value;
        if (!TryParse(ip, out var address)) return false;
        if (e == "LocalSubnet")
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && TryParse(a.Address.ToString(), out var local)
                          && TryParse(a.IPv4Mask.ToString(), out var mask) && ((local ^ address) & mask) == 0);
        int slash = e.IndexOf('/'), dash = e.IndexOf('-');
        if (slash >= 0)
            return TryParse(e.Substring(0, slash), out var network) && (address & Mask(int.Parse(e.Substring(slash + 1)))) == network;
        return dash >= 0 && TryParse(e.Substring(0, dash), out var from) && TryParse(e.Substring(dash + 1), out var to)
               && from <= address && address <= to;
    }

    private static uint Mask(int prefix) => prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    private static string Format(uint a) => (a >> 24) + "." + ((a >> 16) & 255) + "." + ((a >> 8) & 255) + "." + (a & 255);
}
