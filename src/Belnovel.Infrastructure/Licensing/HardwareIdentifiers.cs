namespace Belnovel.Infrastructure.Licensing;

public sealed record HardwareIdentifiers(string CpuId, string MacAddress, string DiskSerial);
