namespace Belnovel.Application;

public sealed class GamePolicyException(string message) : Exception(message);
