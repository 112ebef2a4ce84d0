namespace Belnovel.Application.Licensing;

public interface ILicenseMigration
{
    Task MigrateSavedAsync(CancellationToken ct);
}
