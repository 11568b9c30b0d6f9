// Stand-in for the Asset Bundle Loader mod: only its non-public static list of content that failed to load, read by reflection.
using System.Collections.Generic;

namespace AssetBundleLoader;

public static class Hooks_ErrorsDebugging
{
    static List<string> ContentThatFailedToLoad = new();
}
