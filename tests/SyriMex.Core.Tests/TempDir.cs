using Xunit;

// SyriMexLog is process-wide, so tests run one at a time and never write into each other's folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyriMex.Core.Tests;

/// <summary>A fresh folder per test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("syrimex-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
