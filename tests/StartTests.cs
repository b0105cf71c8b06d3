/*
 * Boot signs a user in, opens both storage providers, creates the save and sessions services and
 * allows online play. One frame after a local user is added to the social manager, no social
 * events are left pending.
 */
using Unity.XGamingRuntime;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootSignsInOpensBothProvidersAndPumpsSessions()
    {
        var manager = Xbox.Ready();

        Assert.NotNull(manager.User);
        Assert.Equal(2, Host.OpenProviders);
        Assert.NotNull(manager.Save);
        Assert.NotNull(manager.Sessions);
        Assert.True(manager.UserCanPlayOnline());

        SDK.XBL.XblSocialManagerAddLocalUser(manager.User, XblSocialManagerExtraDetailLevel.NoExtraDetail);
        Xbox.Frames(1);
        Assert.Empty(Host.SocialEvents);
    }
}
