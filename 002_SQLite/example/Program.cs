// A short tour of the SQLite library: every public call once, printing what it returns.
// Usage: dotnet run --project 002_SQLite/example [-- <database file>]
using SQLite.Attributes;
using SQLite.models;
using static SQLite.SQLite;

// Without an argument, each run gets its own file in the temp directory, named with a GUID in "N"
// format (32 hex digits, no hyphens), so runs never share rows.
string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"sqlite_example_{Guid.NewGuid():N}.db");
// Configure sets the single database path that every later static call uses, so it has to come
// first.
Configure(path);
Console.WriteLine($"Database: {path}");

await CreateDatabaseIfNotExistAsync();
await CreateTableIfNotExistAsync<Book>();
Console.WriteLine("Database and table 'book' ready");

var dune = new Book { Isbn = "978-0441013593", Title = "Dune", Pages = 612, Stock = 3 };
Console.WriteLine($"AddAsync(one): {await AddAsync(dune)}");
var more = new List<Book>
{
    new Book { Isbn = "978-0553293357", Title = "Foundation", Pages = 255, Stock = 5 },
    new Book { Isbn = "978-0441569595", Title = "Neuromancer", Pages = 271, Stock = 0 },
};
Console.WriteLine($"AddAsync(list): {string.Join(", ", await AddAsync(more))}");
var again = new Book { Isbn = dune.Isbn, Title = "Dune (2nd edition)", Pages = 617, Stock = 4 };
// again has a fresh ID but dune's [Unique] Isbn, so AddAsync updates the stored row instead of
// adding a second one; the printed value is what it returns for that case, which JobTests expects
// to be the existing row's ID.
Console.WriteLine($"AddAsync(same [Unique] Isbn) updates and returns: {await AddAsync(again)}");

Console.WriteLine($"ExistsAsync(dune): {await ExistsAsync<Book>(dune.ID)}");
Console.WriteLine($"CountAsync(): {await CountAsync<Book>()}");
Console.WriteLine($"CountAsync(Stock > 0): {await CountAsync<Book>(b => b.Stock > 0)}");
Console.WriteLine($"GetAllAsync(): {string.Join(", ", (await GetAllAsync<Book>()).Select(b => b.Title))}");
var titles = new List<string> { "Foundation", "Neuromancer" };
Console.WriteLine($"FindAllAsync(titles.Contains(Title)): {string.Join(", ", (await FindAllAsync<Book>(b => titles.Contains(b.Title))).Select(b => b.Title))}");
Console.WriteLine($"FindAllAsync(Pages > 260 && Title.StartsWith(\"D\")): {string.Join(", ", (await FindAllAsync<Book>(b => b.Pages > 260 && b.Title.StartsWith("D"))).Select(b => b.Title))}");

// found is a new object read back from the table, not the dune instance, so later changes are made
// to it.
var found = await FindAsync<Book>(b => b.Isbn == dune.Isbn);
Console.WriteLine($"FindAsync(Isbn): {found.Title}, {found.Pages} pages, stock {found.Stock}");
found.Pages = 620;
await UpdateAsync(found);
Console.WriteLine($"UpdateAsync(Pages = 620): read back {(await FindAsync<Book>(b => b.ID == found.ID)).Pages} pages");

// Stock's setter raises OnPropertyChanged, and no UpdateAsync follows; the 800 ms wait lets the
// library's auto-save write the value before it is read back.
found.Stock = 10;
await Task.Delay(800);
Console.WriteLine($"Auto-save (Stock = 10, after the debounce): read back stock {(await FindAsync<Book>(b => b.ID == found.ID)).Stock}");

await RemoveAsync(found);
Console.WriteLine($"RemoveAsync(dune): exists {await ExistsAsync<Book>(found.ID)}, count {await CountAsync<Book>()}");
// Only Neuromancer has Stock 0 at this point, so the count printed next drops to one.
await RemoveAsync<Book>(b => b.Stock == 0);
Console.WriteLine($"RemoveAsync(Stock == 0): count {await CountAsync<Book>()}");
await RemoveAllAsync<Book>();
Console.WriteLine($"RemoveAllAsync(): count {await CountAsync<Book>()}");

try
{
    // Label has no column because it is [NotMapped], so translating this predicate throws
    // SQLiteDataException rather than returning rows.
    await FindAllAsync<Book>(b => b.Label == "x");
}
catch (SQLiteDataException ex)
{
    Console.WriteLine($"Predicate on [NotMapped] Label: {ex.Message}");
}

public class Book : BaseModel
{
    /// <summary>
    /// The unique Isbn is what turns the second AddAsync for the same ISBN into an update.
    /// </summary>
    [Unique]
    public string Isbn { get; set; }
    public string Title { get; set; }
    public int Pages { get; set; }

    /// <summary>
    /// Computed from Title and Isbn and kept out of the table.
    /// </summary>
    [NotMapped]
    public string Label => $"{Title} ({Isbn})";

    private int _stock;
    public int Stock
    {
        get => _stock;
        // Among Book's properties, only Stock raises a change notification, so it is the only one
        // that triggers auto-save here.
        set { _stock = value; OnPropertyChanged(); }
    }
}
