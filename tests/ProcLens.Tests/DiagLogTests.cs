/*
 * Logs a GUID-tagged message and checks that the log file has a line ending "[sampler]  " plus
 * that message.
 */
using ProcLens.Core;
using Xunit;

namespace ProcLens.Tests;

public class DiagLogTests
{
    [Fact]
    public void Log_AppendsALineUnderItsCategory()
    {
        var message = "test " + Guid.NewGuid();

        DiagLog.Log("sampler", message);

        Assert.Contains(File.ReadAllLines(DiagLog.Path), l => l.EndsWith("[sampler]  " + message));
    }
}
