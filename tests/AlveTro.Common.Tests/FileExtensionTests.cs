using AlveTro.Common.Extensions;

namespace AlveTro.Common.Tests;

public class FileExtensionTests
{
    [Fact]
    public void Overwriting_from_a_missing_source_keeps_the_existing_target()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var missing = Path.Combine(dir, "missing.txt");
            var target = Path.Combine(dir, "target.txt");
            File.WriteAllText(target, "kept");

            // Overwrite is true, yet with no source both calls return false and the target keeps
            // its text.
            Assert.False(missing.TryMove(target, true));
            Assert.False(FileExtension.TryCopy(missing, target, true));
            Assert.Equal("kept", File.ReadAllText(target));
        }
        finally
        {
            // The recursive delete in finally removes the temp folder even when an assertion
            // fails.
            Directory.Delete(dir, true);
        }
    }
}
