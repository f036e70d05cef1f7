using Mint.Client;

namespace Keystone.Tests;

public class LicensingTests
{
    static MintClient Client(int? begunDaysAgo = null)
    {
        var dir = Temp.File("");
        if (begunDaysAgo is { } days)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "trial"), DateTimeOffset.UtcNow.AddDays(-days).ToString("o"));
        }
        return new MintClient("Keystone", dir);
    }

    [Fact]
    public void AFirstRunIsATrialThatMayRunWithItsDaysLeft()
    {
        var status = Client().Status;
        Assert.True(status.CanRun);
        Assert.Equal("Free trial: 14 days left", Licensing.ShortLabel(status));
    }

    [Theory]
    [InlineData(15)]
    [InlineData(-3)]   // a first run that lies in the future
    public void ATrialPastItsDaysOrBegunInTheFutureMayNotRun(int begunDaysAgo)
    {
        var status = Client(begunDaysAgo).Status;
        Assert.False(status.CanRun);
        Assert.Equal(LicenceState.TrialExpired, status.State);
    }

    [Fact]
    public async Task ActivatingAnyKeyIsRefusedAndLeavesTheStatusAsItWas()
    {
        var client = Client(10);
        var before = client.Status;
        var result = await client.ActivateAsync("KEYS-TONE-0000-0000");
        Assert.False(result.Success);
        Assert.Equal(before, result.Status);
        Assert.Equal(CheckOutcome.NotLicensed, (await client.RefreshAsync(force: true)).Outcome);
        Assert.False(await client.DeactivateAsync());
    }

    [Fact]
    public Task TheUpdateCheckFindsTheServerUnreachable() =>
        Assert.ThrowsAsync<MintUnreachableException>(() => Client().CheckForUpdateAsync());
}
