/*
 * Abstract base for replies. Each shown subclass sets Kind to its own type name, and Error is
 * optional.
 */
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Shared.Ipc;

public abstract record ServerResponse(string Kind, bool Ok, string? Error = null);
