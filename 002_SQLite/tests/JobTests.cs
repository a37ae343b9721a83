/*
 * These tests run each public call of the static SQLite class against one temp database file and
 * check the results through the same calls. InitializeAsync runs before every test: it points the
 * library back at this class's file, ensures the database and the item table exist, and empties
 * the table, so each test starts with zero rows. Query bypasses the library and opens its own
 * Microsoft.Data.Sqlite connection, so the schema can be checked directly. The tests depend on
 * running one at a time, as set in Models.cs.
 */
using Microsoft.Data.Sqlite;
using Xunit;
using static SQLite.SQLite;

namespace SQLite.Tests;

/// <summary>One test a job of the library, each through its public calls, on a database file.</summary>
public class JobTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so every test in the class shares one file; the GUID keeps it apart from other runs
    /// and from PredicateTests' file.
    /// </summary>
    private static readonly string DbPath = Path.Combine(Path.GetTempPath(), $"sqlite_jobs_{Guid.NewGuid():N}.db");

    public async Task InitializeAsync()
    {
        // Reconfigured on each test because the library holds one current path and PredicateTests
        // sets a different one.
        Configure(DbPath);
        await CreateDatabaseIfNotExistAsync();
        await CreateTableIfNotExistAsync<Item>();
        await RemoveAllAsync<Item>();
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static async Task<List<string>> Query(string sql)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync()) rows.Add($"{reader.GetValue(1)}|{reader.GetValue(2)}");
        return rows;
    }

    [Fact]
    public async Task CreateTable_MapsColumnsAndUniqueIndex_AndAddsNewColumnsKeepingRows()
    {
        var columns = (await Query("PRAGMA table_info(\"item\");")).Select(r => r.Split('|')[0]).OrderBy(c => c);
        // The sorted lower-case names of every mapped Item property plus BaseModel's id and
        // createtime; note is absent because Note is [NotMapped].
        Assert.Equal(new[] { "active", "address", "age", "code", "createtime", "due", "id", "key", "name", "price", "ratio", "ref", "score", "seen", "span", "status", "stock", "tags", "when" }, columns);
        // The "|1" is the unique flag, so Code's [Unique] became a unique index named
        // idx_item_code.
        Assert.Contains("idx_item_code|1", await Query("PRAGMA index_list(\"item\");"));

        // The gadget table is created from V1 with only Name; after a row is stored, V2 adds
        // Weight and Color.
        await CreateTableIfNotExistAsync<V1.Gadget>();
        await RemoveAllAsync<V1.Gadget>();
        var old = new V1.Gadget { Name = "lamp" };
        await AddAsync(old);
        await CreateTableIfNotExistAsync<V2.Gadget>();

        var gadget = Assert.Single(await GetAllAsync<V2.Gadget>());
        // The old row keeps its ID and Name, and the added columns read back as the defaults 0 and
        // null.
        Assert.Equal((old.ID, "lamp", 0, (string)null), (gadget.ID, gadget.Name, gadget.Weight, gadget.Color));
    }

    [Fact]
    public async Task AddAsync_One_ReadsBackEveryKind_AndUpsertsOnUnique()
    {
        // One value of every stored kind: nullable types, Guids, dates with milliseconds and an
        // offset, an enum, a nested object and a dictionary.
        var item = new Item
        {
            Code = "A", Name = "\"quoted\"", Age = 42, Score = 7, Active = true, Ratio = 0.25, Price = 12.34m,
            Key = Guid.NewGuid(), Ref = Guid.NewGuid(), When = new DateTime(2020, 1, 2, 3, 4, 5, 678),
            Due = new DateTime(2021, 2, 3, 4, 5, 6), Seen = new DateTimeOffset(2022, 3, 4, 5, 6, 7, 89, TimeSpan.FromHours(2)),
            Span = new TimeSpan(1, 2, 3), Status = Status.Active, Address = new Address { City = "Oslo", Zip = 150 },
            Tags = new Dictionary<string, string> { ["Color"] = "red" }, Note = "not stored", Stock = 3,
        };
        Assert.Equal(item.ID, await AddAsync(item));
        Assert.True(item.IsPersisted);

        var read = await FindAsync<Item>(x => x.Code == "A");
        // Exact equality, so DateTime milliseconds and DateTimeOffset's +2 h offset must survive
        // the round trip.
        Assert.Equal(
            (item.ID, item.Name, item.Age, item.Score, item.Active, item.Ratio, item.Price, item.Key, item.Ref, item.When, item.Due, item.Seen, item.Span, item.Status, item.Stock),
            (read.ID, read.Name, read.Age, read.Score, read.Active, read.Ratio, read.Price, read.Key, read.Ref, read.When, read.Due, read.Seen, read.Span, read.Status, read.Stock));
        Assert.Equal(("Oslo", 150), (read.Address.City, read.Address.Zip));
        Assert.Equal(item.Tags, read.Tags);
        Assert.Null(read.Note);

        // same has its own new ID but Code "A", so AddAsync returns item's ID and leaves one row
        // named "second".
        var same = new Item { Code = "A", Name = "second" };
        Assert.Equal(item.ID, await AddAsync(same));
        Assert.Equal("second", Assert.Single(await GetAllAsync<Item>()).Name);
        same.Name = "third";
        await UpdateAsync(same);
        // same now carries item's ID and is persisted, so UpdateAsync rewrites the existing row
        // rather than adding one.
        Assert.Equal((item.ID, true, "third"), (same.ID, same.IsPersisted, Assert.Single(await GetAllAsync<Item>()).Name));
    }

    [Fact]
    public async Task AddAsync_List_AddsAllInOrder_AndRollsBackAFailingBatch()
    {
        var items = new List<Item> { new Item { Code = "A" }, new Item { Code = "B" }, new Item { Code = "C" } };
        // The returned IDs come back in the same order as the input list.
        Assert.Equal(items.Select(i => i.ID), await AddAsync(items));
        Assert.Equal(3, await CountAsync<Item>());
        var again = new Item { Code = "B" };
        await AddAsync(new List<Item> { again });
        // The batch form also upserts and rewrites again.ID to B's stored ID.
        Assert.Equal(items[1].ID, again.ID);

        var fresh = new Item { Code = "D" };
        // clash reuses A's ID under a new Code, so the batch fails; fresh, inserted first in the
        // same batch, is neither persisted nor stored, and the count stays 3.
        var clash = new Item { Code = "E", ID = items[0].ID };
        await Assert.ThrowsAsync<SQLiteDataException>(() => AddAsync(new List<Item> { fresh, clash }));
        Assert.False(fresh.IsPersisted);
        Assert.False(await ExistsAsync<Item>(fresh.ID));
        Assert.Equal(3, await CountAsync<Item>());
    }

    [Fact]
    public async Task ExistsAndCount_AllAndByPredicate()
    {
        var a = new Item { Code = "A", Age = 10 };
        await AddAsync(new List<Item> { a, new Item { Code = "B", Age = 20 }, new Item { Code = "C", Age = 30 } });

        Assert.True(await ExistsAsync<Item>(a.ID));
        Assert.False(await ExistsAsync<Item>(Guid.NewGuid()));
        Assert.Equal(3, await CountAsync<Item>());
        // Ages are 10, 20 and 30, and 20 and 30 are above 15, giving 2.
        Assert.Equal(2, await CountAsync<Item>(x => x.Age > 15));
        Assert.Equal(1, await CountAsync<Item>(x => x.ID == a.ID));
    }

    [Fact]
    public async Task GetAllFindAllAndFind_WithAndWithoutPredicate()
    {
        var b = new Item { Code = "B", Age = 20 };
        await AddAsync(new List<Item> { new Item { Code = "A", Age = 10 }, b });

        var all = await GetAllAsync<Item>();
        Assert.Equal(new[] { "A", "B" }, all.Select(x => x.Code).OrderBy(c => c));
        // Objects read back count as persisted and have finished loading.
        Assert.All(all, x => Assert.True(x.IsPersisted && !x.IsLoading));
        Assert.Equal("B", Assert.Single(await FindAllAsync<Item>(x => x.Age >= 20)).Code);
        Assert.Equal("B", (await FindAsync<Item>(x => x.ID == b.ID)).Code);
        // Without a predicate, FindAsync returns some row whenever the table is not empty.
        Assert.NotNull(await FindAsync<Item>());
        // No match gives null from FindAsync but an empty list from FindAllAsync.
        Assert.Null(await FindAsync<Item>(x => x.Code == "Z"));
        Assert.Empty(await FindAllAsync<Item>(x => x.Code == "Z"));
    }

    [Fact]
    public async Task UpdateAsync_AndAutoSaveOfTheLastValueAfterTheDebounce()
    {
        var item = new Item { Code = "A", Name = "before" };
        await AddAsync(item);
        item.Name = "after";
        await UpdateAsync(item);
        var found = await FindAsync<Item>(x => x.Code == "A");
        Assert.Equal("after", found.Name);

        // Two quick sets, then a wait longer than the debounce: only the last value, 2, must be
        // stored.
        found.Stock = 1;
        found.Stock = 2;
        await Task.Delay(1000);
        Assert.Equal(2, (await FindAsync<Item>(x => x.Code == "A")).Stock);

        await RemoveAsync(found);
        // UpdateAsync on a removed entity does not throw and does not mark it persisted again.
        await UpdateAsync(found);
        Assert.False(found.IsPersisted);
    }

    [Fact]
    public async Task RemoveAsync_EntityAndPredicate_AndRemoveAll()
    {
        var a = new Item { Code = "A" };
        var b = new Item { Code = "B" };
        await AddAsync(new List<Item> { a, b, new Item { Code = "C" }, new Item { Code = "D" } });

        await RemoveAsync(a);
        Assert.False(await ExistsAsync<Item>(a.ID));
        await RemoveAsync<Item>(x => x.ID == b.ID);
        Assert.Equal(new[] { "C", "D" }, (await GetAllAsync<Item>()).Select(x => x.Code).OrderBy(c => c));
        await RemoveAllAsync<Item>();
        Assert.Equal(0, await CountAsync<Item>());
    }

    [Fact]
    public async Task ErrorPaths_NullArgumentsUnmappedPropertyAndMissingTable()
    {
        await Assert.ThrowsAsync<ArgumentNullException>(() => AddAsync((Item)null));
        // An empty list is rejected with the same exception as null.
        await Assert.ThrowsAsync<ArgumentNullException>(() => AddAsync(new List<Item>()));
        await Assert.ThrowsAsync<ArgumentNullException>(() => UpdateAsync<Item>(null));
        await Assert.ThrowsAsync<ArgumentNullException>(() => FindAllAsync<Item>(null));
        // A predicate on the [NotMapped] Note cannot be translated.
        await Assert.ThrowsAsync<SQLiteDataException>(() => FindAllAsync<Item>(x => x.Note == "x"));
        // Missing's table is never created, so reading it fails with the library's exception.
        await Assert.ThrowsAsync<SQLiteDataException>(() => GetAllAsync<Missing>());
    }
}
