/*
 * These are the models shared by JobTests and PredicateTests. Item covers every stored kind:
 * nullable values, Guid, dates, an enum, a nested Address and a dictionary. It has one [Unique]
 * Code, one [NotMapped] Note, and a Stock setter that raises OnPropertyChanged to drive auto-save.
 */
using SQLite.Attributes;
using SQLite.models;

// SQLite is a static class with one current database path, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SQLite.Tests;

public enum Status { Draft, Active }

public class Address
{
    public string City { get; set; }
    public int Zip { get; set; }
}

public class Item : BaseModel
{
    [Unique]
    public string Code { get; set; }
    public string Name { get; set; }
    public int Age { get; set; }
    public int? Score { get; set; }
    public bool Active { get; set; }
    public double Ratio { get; set; }
    public decimal Price { get; set; }
    public Guid Key { get; set; }
    public Guid? Ref { get; set; }
    public DateTime When { get; set; }
    public DateTime? Due { get; set; }
    public DateTimeOffset Seen { get; set; }
    public TimeSpan Span { get; set; }
    public Status Status { get; set; }
    public Address Address { get; set; }
    public Dictionary<string, string> Tags { get; set; }

    [NotMapped]
    public string Note { get; set; }

    private int _stock;
    public int Stock
    {
        get => _stock;
        set { _stock = value; OnPropertyChanged(); }
    }
}

/// <summary>
/// No test creates a table for it, so reads on it fail.
/// </summary>
public class Missing : BaseModel
{
}
