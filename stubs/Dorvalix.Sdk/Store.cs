// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
namespace Dorvalix.Sdk.Plugins.Store;

/// <summary>The plugin's own key-value store, kept by the host.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store that can expire keys and set a key only where it is absent.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);

    /// <summary>Sets the key unless it holds a live value; true when it set.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);
}

/// <summary>The host's store held in memory: a dictionary that honours the time to live.</summary>
public sealed class MemoryPluginStore(TimeProvider? timeProvider = null) : IPluginStoreAdvanced
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly Dictionary<string, (string Value, DateTimeOffset? Expires)> _entries = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            return Task.FromResult(Live(key));
        }
    }

    public Task SetAsync(string key, string value, CancellationToken ct) => Set(key, value, null);

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct) =>
        Set(key, value, _time.GetUtcNow() + timeToLive);

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        lock (_entries)
        {
            if (Live(key) is not null)
            {
                return Task.FromResult(false);
            }

            _entries[key] = (value, _time.GetUtcNow() + timeToLive);
            return Task.FromResult(true);
        }
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            _entries.Remove(key);
        }

        return Task.CompletedTask;
    }

    private Task Set(string key, string value, DateTimeOffset? expires)
    {
        lock (_entries)
        {
            _entries[key] = (value, expires);
        }

        return Task.CompletedTask;
    }

    /// <summary>The value while it has not expired; an expired entry is dropped.</summary>
    private string? Live(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return null;
        }

        if (entry.Expires is { } expires && expires <= _time.GetUtcNow())
        {
            _entries.Remove(key);
            return null;
        }

        return entry.Value;
    }
}
