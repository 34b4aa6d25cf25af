using Velnoro.Core;
using Xunit;

namespace Velnoro.Tests.Core;

public class SafeFileTests
{
    [Fact]
    public void WriteReplacesTheTargetAndLeavesNoTemp()
    {
        using var dir = new TempDir();
        string path = dir.File("a.txt");
        SafeFile.WriteAllBytes(path, [1, 2]);
        SafeFile.WriteAllBytes(path, [3]);
        Assert.Equal([3], File.ReadAllBytes(path));
        Assert.Equal([path], Directory.GetFiles(dir.Path));
    }

    [Fact]
    public void SweepSettlesWhatAnInterruptedWriteLeft()
    {
        using var dir = new TempDir();
        // A complete temp with no target takes its place.
        string fresh = dir.File("fresh.txt");
        File.WriteAllBytes(fresh + ".velnoro-new", [7]);
        SafeFile.SweepStray(fresh);
        Assert.Equal([7], File.ReadAllBytes(fresh));
        Assert.False(File.Exists(fresh + ".velnoro-new"));

        // Beside an existing target, a complete temp is removed and the target stays.
        File.WriteAllBytes(fresh + ".velnoro-new", [8]);
        SafeFile.SweepStray(fresh);
        Assert.Equal([7], File.ReadAllBytes(fresh));
        Assert.False(File.Exists(fresh + ".velnoro-new"));

        // A partial temp never becomes the target.
        string partial = dir.File("partial.txt");
        File.WriteAllBytes(partial + ".velnoro-tmp", [9]);
        SafeFile.SweepStray(partial);
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(partial + ".velnoro-tmp"));

        // A file whose folder is gone is left alone, without throwing.
        SafeFile.SweepStray(dir.File("gone/x.txt"));
    }
}
