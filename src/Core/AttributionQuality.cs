namespace ProcLens.Core
{
    /// <summary>How far a service's CPU figure can be trusted.</summary>
    public enum AttributionQuality
    {
        Unattributed,
        ModuleMatched,
        Exact
    }
}
