using System;

namespace GarriTix.Agent.Shared.Ipc;


/// <summary>Indicates the current stage or status of an ongoing AppPack operation.</summary>
/// <param name="Type">A short identifier for the event type (e.g. "download", "verify", "install").</param>
/// <param name="Target">The target item name (e.g. application or file name).</param>
/// <param name="Detail">A human-readable status message describing what is currently happening.</param>
/// <param name="IsLoading">
/// <see langword="true"/> while the operation is still in progress;  
/// <see langword="false"/> when it has completed.
/// </param>
/// <param name="Severity">Optional log severity level: "Debug", "Info", "Warning", or "Error".</param>
public sealed record StatusEvent(string Type, string Target, string Detail, bool IsLoading, string Severity = "Info") : ServerRequest("StatusEvent");
