/*
 * Each test translates a C# lambda through FindAllAsync and compares the matching codes, sorted
 * and comma-joined by Codes, against five rows, A to E. InitializeAsync re-points the library at
 * this class's file, empties the item table and stores the five rows before every test. The rows
 * are chosen so each predicate picks out a known set, including null names, LIKE wildcard
 * characters and surrounding spaces.
 */
using System.Linq.Expressions;
using Xunit;
using static SQLite.SQLite;

namespace SQLite.Tests;

/// <summary>How C# predicates are translated to SQL, over five stored rows.</summary>
public class PredicateTests : IAsyncLifetime
{
    private static readonly string DbPath = Path.Combine(Path.GetTempPath(), $"sqlite_predicates_{Guid.NewGuid():N}.db");

    /// <summary>
    /// Instance fields, so each test gets new objects with new IDs. _a is the only row with Active,
    /// Status.Active, Score, Ref, Due and an earlier CreateTime.
    /// </summary>
    private readonly Item _a = new Item
    {
        Code = "A", Name = "a", Age = 30, Score = 5, Active = true, Status = Status.Active, When = new DateTime(2020, 1, 1, 8, 30, 0), CreateTime = DateTimeOffset.UtcNow.AddHours(-1),
        Ref = Guid.NewGuid(), Due = new DateTime(2021, 1, 1), Address = new Address { City = "Oslo", Zip = 150 },
    };
    private readonly Item _b = new Item { Code = "B", Name = "aa", Age = 40, Address = new Address { City = "Rome" } };

    public async Task InitializeAsync()
    {
        Configure(DbPath);
        await CreateTableIfNotExistAsync<Item>();
        await RemoveAllAsync<Item>();
        // C has a null Name and an Address whose City is null; D and E have no Address at all. D's
        // name holds % and _, and E's name has surrounding spaces.
        await AddAsync(new List<Item>
        {
            _a, _b,
            new Item { Code = "C", Name = null, Age = 20, Address = new Address { City = null } },
            new Item { Code = "D", Name = "50%_Off", Age = 50 },
            new Item { Code = "E", Name = " Ee ", Age = 60 },
        });
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static async Task<string> Codes(Expression<Func<Item, bool>> predicate) =>
        string.Join(",", (await FindAllAsync(predicate)).Select(x => x.Code).OrderBy(c => c));

    [Fact]
    public async Task Comparisons_Logic_BoolMembersAndNull()
    {
        Assert.Equal("B,D,E", await Codes(x => x.Age > 35));
        // A constant on the left gives the same rows as on the right.
        Assert.Equal("B,D,E", await Codes(x => 35 < x.Age));
        Assert.Equal("B,D", await Codes(x => x.Age >= 40 && x.Age <= 50));
        Assert.Equal("A,C", await Codes(x => x.Age == 20 || x.Name == "a"));
        // Negation keeps A (Age 30, not above 30) and C (Age 20).
        Assert.Equal("A,C", await Codes(x => !(x.Age > 30)));
        Assert.Equal("A", await Codes(x => x.Active));
        Assert.Equal("A", await Codes(x => x.Status == Status.Active));
        // C, D and E never set Status, so they hold Draft and match alongside B.
        Assert.Equal("B,C,D,E", await Codes(x => Status.Active != x.Status));
        Assert.Equal("C", await Codes(x => x.Name == null));
        Assert.Equal("A,B,D,E", await Codes(x => x.Name != null));
    }

    [Fact]
    public async Task StringMethods()
    {
        Assert.Equal("A,B", await Codes(x => x.Name.Contains("a")));
        Assert.Equal("D", await Codes(x => x.Name.StartsWith("50")));
        Assert.Equal("D", await Codes(x => x.Name.EndsWith("Off")));
        Assert.Equal("D", await Codes(x => x.Name.ToLower() == "50%_off"));
        Assert.Equal("B", await Codes(x => x.Name.ToUpper() == "AA"));
        Assert.Equal("E", await Codes(x => x.Name.Trim() == "Ee"));
        Assert.Equal("B", await Codes(x => x.Name.Length == 2));
        // Only C's name is null; no row has an empty name.
        Assert.Equal("C", await Codes(x => string.IsNullOrEmpty(x.Name)));
        Assert.Equal("A,B,D,E", await Codes(x => !string.IsNullOrEmpty(x.Name)));
    }

    [Fact]
    public async Task ListContainsAndJsonMembers()
    {
        var codes = new List<string> { "A", "C" };
        Assert.Equal("A,C", await Codes(x => codes.Contains(x.Code)));
        var ids = new List<Guid> { _b.ID };
        Assert.Equal("B", await Codes(x => ids.Contains(x.ID)));
        var none = new List<string>();
        // An empty list matches nothing rather than failing.
        Assert.Equal("", await Codes(x => none.Contains(x.Code)));
        Assert.Equal("A", await Codes(x => x.Address.City == "Oslo"));
        Assert.Equal("A", await Codes(x => x.Address.Zip == 150));
        // A null City and a missing Address both count as null: C, D and E.
        Assert.Equal("C,D,E", await Codes(x => x.Address.City == null));
    }

    [Fact]
    public async Task ValuesAreBoundAsStored()
    {
        var idOfB = _b.ID;
        var createTimeOfA = _a.CreateTime;
        Assert.Equal("B", await Codes(x => x.ID == idOfB));
        // Captured and constructed values must be bound in the same form as stored, or equality on
        // IDs, DateTime, DateTimeOffset and int? would find nothing.
        Assert.Equal("A", await Codes(x => x.When == new DateTime(2020, 1, 1, 8, 30, 0)));
        Assert.Equal("A", await Codes(x => x.CreateTime == createTimeOfA));
        Assert.Equal("A", await Codes(x => x.Score == 5));
    }

    [Fact]
    public async Task NullVariables_UseIsNull()
    {
        string none = null;
        // A variable holding null gives the same rows as the literal null.
        Assert.Equal("C", await Codes(x => x.Name == none));
        Assert.Equal("A,B,D,E", await Codes(x => x.Name != none));
    }

    [Fact]
    public async Task ContainsOnACapturedCollection_LooksInsideIt()
    {
        var codes = new List<string> { "A", "B" };
        // No row member is involved, so the Contains is decided in C#: true matches every row and
        // false matches none.
        Assert.Equal("A,B,C,D,E", await Codes(x => codes.Contains("A")));
        Assert.Equal("", await Codes(x => codes.Contains("Z")));
    }

    [Fact]
    public async Task LikeWildcardsTypedByTheCaller_MatchThemselves()
    {
        // % and _ typed by the caller match literally. As wildcards, StartsWith("_") would match
        // every non-empty name and EndsWith("%") every name.
        Assert.Equal("D", await Codes(x => x.Name.Contains("%")));
        Assert.Equal("", await Codes(x => x.Name.StartsWith("_")));
        Assert.Equal("", await Codes(x => x.Name.EndsWith("%")));
    }

    [Fact]
    public async Task CapturedValues_AreReadOnEachCall()
    {
        // n is read on each call: 1 builds "a", which matches A, and 2 builds "aa", which matches
        // B. Reusing an earlier value would return the wrong row.
        Task<List<Item>> Named(int n) => FindAllAsync<Item>(x => x.Name == new string('a', n));
        Assert.Equal("A", Assert.Single(await Named(1)).Code);
        Assert.Equal("B", Assert.Single(await Named(2)).Code);
    }
}
