using System.Runtime.InteropServices;

namespace AiWorker.Infrastructure.Setup;

/// <summary>Wynik sondy komputera w kreatorze: system, pamięć, miejsce na dysku, GPU i zalecany model.</summary>
public sealed record SystemProfile(
    string Os,
    bool IsWindows11,
    int RamGb,
    int FreeDiskGb,
    bool HasNvidiaGpu,
    string RecommendedModel);

/// <summary>
/// Sonda sprzętu dla kreatora pierwszego uruchomienia i katalog modeli do wyboru.
/// Pamięć: /proc/meminfo na Linuksie, gdzie indziej pamięć widziana przez środowisko .NET;
/// GPU NVIDIA: obecność nvidia-smi (instaluje go sterownik).
/// </summary>
public static class SystemProbe
{
    /// <summary>Modele językowe do wyboru, od najmniejszego.</summary>
    public static IReadOnlyList<ModelChoice> Catalog { get; } =
    [
        new("qwen2.5:3b", "Qwen 2.5 3B", 1.9, 6, "Najlżejszy – dla komputerów z 8 GB RAM; krótsze i prostsze analizy."),
        new("qwen2.5:7b", "Qwen 2.5 7B", 4.7, 12, "Zalecany dla większości komputerów biurowych (16 GB RAM)."),
        new("qwen2.5:14b", "Qwen 2.5 14B", 9.0, 24, "Najlepsza jakość analizy – wymaga 32 GB RAM lub karty NVIDIA."),
    ];

    public static SystemProfile Probe(string dataDirectory)
    {
        var ram = RamGb();
        var gpu = HasNvidiaGpu();
        return new SystemProfile(
            RuntimeInformation.OSDescription,
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000),
            ram,
            FreeDiskGb(dataDirectory),
            gpu,
            Recommend(ram, gpu));
    }

    /// <summary>
    /// Największy model, który mieści się w pamięci; bez karty NVIDIA najwyżej średni, bo duży
    /// model na samym procesorze odpowiada zbyt wolno.
    /// </summary>
    private static string Recommend(int ramGb, bool nvidiaGpu)
    {
        var fits = Catalog.Where(m => m.MinRamGb <= ramGb && (nvidiaGpu || m.SizeGb < 5)).ToList();
        return (fits.Count > 0 ? fits[^1] : Catalog[0]).Id;
    }

    private static int RamGb()
    {
        long bytes = 0;
        if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
        {
            // "MemTotal:       16318412 kB"
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
            if (line is not null && long.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], out var kb))
                bytes = kb * 1024;
        }
        if (bytes <= 0) bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return (int)Math.Round(bytes / 1024d / 1024 / 1024);
    }

    /// <summary>Wolne miejsce na dysku (punkcie montowania), na którym leży katalog danych.</summary>
    private static int FreeDiskGb(string dataDirectory)
    {
        try
        {
            var full = Path.GetFullPath(dataDirectory);
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            return drive is null ? 0 : (int)(drive.AvailableFreeSpace / 1024 / 1024 / 1024);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }

    private static bool HasNvidiaGpu()
    {
        var exe = OperatingSystem.IsWindows() ? "nvidia-smi.exe" : "nvidia-smi";
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (OperatingSystem.IsWindows())
        {
            dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI"));
        }
        return dirs.Any(d => File.Exists(Path.Combine(d, exe)));
    }
}
