/*
 * Keeps the current catalogue of software manifests, keyed by slug without regard to case; Reset
 * builds a complete replacement and swaps it in with one atomic exchange.
 */
using System.Collections.Concurrent;
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Syst;

public sealed class CatalogStore
{
    private ConcurrentDictionary<string, SoftwareManifest> _bySlug = new(StringComparer.OrdinalIgnoreCase);

    public ICollection<SoftwareManifest> All() => _bySlug.Values;

    public void Reset(IEnumerable<SoftwareManifest> apiList)
    {
        // Two slugs that differ only by case make ToDictionary throw before the swap, so the old
        // catalogue stays in place.
        var newDict = new ConcurrentDictionary<string, SoftwareManifest>(
            apiList.ToDictionary(x => x.Slug, x => x, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase
        );
        Interlocked.Exchange(ref _bySlug, newDict);
    }
}
