// Stand-in for the licence service, which is not on this machine: it always refuses. Nothing here
// or elsewhere passes it; policy mode stays off until a real licence service answers.
using GarriTix.Agent.Shared;
using Microsoft.Extensions.Logging;

namespace GarriTix.Agent.Syst.Services;

public sealed class LicenseValidator
{
    private readonly ILogger<LicenseValidator> _log;

    public LicenseValidator(ILogger<LicenseValidator> log)
    {
        _log = log;
    }

    public Task Licensed()
    {
        Global.LicenseActive = false;
        _log.LogInformation("[Licensed] No licence service here: licence refused, LicenseActive = false");
        return Task.CompletedTask;
    }
}
