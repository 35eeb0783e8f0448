using Priritro.Core.Sessions;

namespace PriritroCore.Tests.Sessions;

public class FavouritesTests
{
    [Fact]
    public void ToggledFavouriteIsKeptInItsFileAndToggledBack()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("priritro-fav-").FullName, FavoriteStore.FileName);
        var id = Guid.NewGuid();

        Assert.True(new FavoriteStore(file).Toggle(id));
        var reloaded = new FavoriteStore(file);
        Assert.True(reloaded.Contains(id));
        Assert.False(reloaded.Toggle(id));
        Assert.Empty(new FavoriteStore(file).Ids);
    }

    [Fact]
    public void FavouriteKeysIgnoreCaseAndSetRefusesPastTheLimit()
    {
        var id = Guid.NewGuid();
        Assert.True(FavoriteSessions.Contains(id, [id.ToString().ToLowerInvariant()]));
        Assert.Empty(FavoriteSessions.Toggled(id, [id.ToString().ToLowerInvariant()]));

        var store = new FavoriteStore();
        Assert.False(store.Set(Enumerable.Range(0, FavoriteStore.MaximumCount + 1).Select(_ => Guid.NewGuid()), favorite: true));
        Assert.Empty(store.Ids);
    }
}
