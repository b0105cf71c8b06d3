using Unity.XGamingRuntime;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootSignsInOpensBothProvidersAndStartsSessions()
    {
        var manager = Xbox.Ready();

        Assert.NotNull(manager.User);
        Assert.Equal(2, Host.OpenProviders);
        Assert.NotNull(manager.Save);
        Assert.NotNull(manager.Sessions);
        Assert.True(manager.UserCanPlayOnline());
    }
}
