using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void DataFolderIsTheTestsOwn()
    {
        Assert.StartsWith(TestDataFolder.Root, AppPaths.DataDir);
    }
}
