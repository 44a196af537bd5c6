using Microsoft.Win32;

namespace AiWorker.Infrastructure.Mail;

/// <summary>Stan lokalnej instalacji Outlooka: czy jest, ile kont pocztowych mają profile, wersja.</summary>
public sealed record OutlookProfileInfo(bool Installed, int MailAccounts, string? Version);

/// <summary>
/// Odczytuje z rejestru (bez uruchamiania Outlooka), czy Outlook (klasyczny) jest zainstalowany
/// i ile kont pocztowych mają jego profile. Poza Windows Outlooka nie ma.
/// </summary>
public static class OutlookProfileProbe
{
    // Subkey of a MAPI profile that holds its mail accounts, one numbered subkey per account.
    private const string AccountsKey = "9375CFF0413111d3B88A00104B2A6676";

    public static OutlookProfileInfo Probe()
    {
        if (!OperatingSystem.IsWindows()) return new(false, 0, null);
        try
        {
            using var curVer = Registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer");
            if (curVer?.GetValue("") is not string progId) return new(false, 0, null);
            // "Outlook.Application.16" → "16"
            var version = progId.Split('.').LastOrDefault();

            int accounts = 0;
            var roots = new List<string> { @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles" };
            using (var office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
                foreach (var ver in office?.GetSubKeyNames() ?? [])
                    roots.Add($@"Software\Microsoft\Office\{ver}\Outlook\Profiles");
            foreach (var root in roots)
            {
                using var profiles = Registry.CurrentUser.OpenSubKey(root);
                foreach (var profile in profiles?.GetSubKeyNames() ?? [])
                {
                    using var acc = profiles!.OpenSubKey($@"{profile}\{AccountsKey}");
                    foreach (var n in acc?.GetSubKeyNames() ?? [])
                    {
                        using var a = acc!.OpenSubKey(n);
                        if (a?.GetValue("Account Name") != null) accounts++;
                    }
                }
            }
            return new(true, accounts, version);
        }
        catch (Exception)
        {
            return new(false, 0, null);
        }
    }
}
