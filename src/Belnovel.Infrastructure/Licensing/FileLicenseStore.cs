using System.Text.Json;
using Belnovel.Application.Licensing;

namespace Belnovel.Infrastructure.Licensing;

/// <summary>Keeps the saved licence as a JSON file.</summary>
public sealed class FileLicenseStore(string path) : ILicenseStore
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<SavedLicense?> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<SavedLicense>(stream, Json, ct);
    }

    public async Task SaveAsync(SavedLicense license, CancellationToken ct)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, license, Json, ct);
    }
}
