using Xunit;

// Tests that write services.tsv must not run beside tests that read processes and services.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcLens.Tests;

/// <summary>services.tsv, the service database of the Windows API stand-in, in the current
/// directory for the length of one test.</summary>
public sealed class ServicesFile : IDisposable
{
    /// <summary>
    /// Each line has tab-separated columns: name, display name, pid and description.
    /// </summary>
    public ServicesFile(params string[] lines) => File.WriteAllLines("services.tsv", lines);

    /// <summary>
    /// Deleting the file keeps the next test from seeing these services.
    /// </summary>
    public void Dispose() => File.Delete("services.tsv");
}
