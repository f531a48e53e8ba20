/*
 * Request with no payload that passes its own type name to the ServerRequest base.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record SubscribeStatusRequest() : ServerRequest(nameof(SubscribeStatusRequest));
