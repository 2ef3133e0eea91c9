// Stand-in for HG (Hopoo Games' utility namespace): only what this plug-in calls, in plain form; src only imports it, so it holds one empty type.
namespace HG
{
    internal static class ArrayUtils { }
}
