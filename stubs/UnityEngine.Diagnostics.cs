// Stand-in for the UnityEngine.Diagnostics namespace, which this plug-in only imports: one small type so the import resolves, in plain form.
namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { }
}
