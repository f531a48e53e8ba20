/*
 * Reply with a success flag and optional error text, tagged AckResponse as its Kind.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record AckResponse(bool Ok, string? Error = null) : ServerResponse(nameof(AckResponse), Ok, Error);
