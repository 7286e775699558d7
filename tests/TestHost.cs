// Each test drives the mod through the example's host, over its own UserData folder.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class TestHost : IDisposable
{
    public readonly string UserData = Path.Combine(Path.GetTempPath(), "clonemod-tests", Guid.NewGuid().ToString("N"));
    public readonly Host Host;

    public TestHost()
    {
        Host = new Host(UserData);
    }

    public void Dispose()
    {
        try { Directory.Delete(UserData, true); } catch (IOException) { }
    }
}
