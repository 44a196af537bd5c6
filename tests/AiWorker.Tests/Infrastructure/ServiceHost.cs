using AiWorker.Infrastructure;
using AiWorker.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AiWorker.Tests.Infrastructure;

/// <summary>
/// The infrastructure as AddAiWorkerInfrastructure wires it, over the SQLite database of a temp dir
/// made by DatabaseInitializer; each call runs in a fresh scope, as a page or worker does.
/// </summary>
public abstract class ServiceHost(IDictionary<string, string?>? settings = null) : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aiwa-").FullName;
    protected ServiceProvider _sp = null!;

    /// <summary>Registrations added after the infrastructure's own.</summary>
    protected virtual void Register(IServiceCollection services) { }

    public virtual async Task InitializeAsync()
    {
        var config = new Dictionary<string, string?>(settings ?? new Dictionary<string, string?>()) { ["AiWorker:DataDirectory"] = _dir };
        var services = new ServiceCollection().AddLogging()
            .AddAiWorkerInfrastructure(new ConfigurationBuilder().AddInMemoryCollection(config).Build());
        Register(services);
        _sp = services.BuildServiceProvider();
        await _sp.GetRequiredService<DatabaseInitializer>().InitializeAsync(default);
    }

    public async Task DisposeAsync()
    {
        await _sp.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    protected async Task<T> Use<TS, T>(Func<TS, Task<T>> f) where TS : notnull
    {
        using var scope = _sp.CreateScope();
        return await f(scope.ServiceProvider.GetRequiredService<TS>());
    }

    protected Task Use<TS>(Func<TS, Task> f) where TS : notnull => Use<TS, int>(async s => { await f(s); return 0; });
}
