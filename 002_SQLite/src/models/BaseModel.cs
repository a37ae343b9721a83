/*
 * Gives each model a new ID and UTC creation time, and auto-saves it after property changes. A
 * PropertyChanged event starts a 500 ms debounce, and only the last change in a burst runs the
 * save. Saving happens only once SetSaveAction has been called and IsPersisted is true, and
 * changes to IsLoading are ignored.
 */
using System.ComponentModel;
using System.Collections.Concurrent;

namespace SQLite.models;

public class BaseModel : INotifyPropertyChanged {
    public Guid ID { get; set; }
    public DateTimeOffset CreateTime { get; set; }

    public bool IsLoading { get; set; } = false;
    public bool IsPersisted { get; set; } = false;
    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly object _saveLock = new();

    public BaseModel() {
        ID = Guid.NewGuid();
        CreateTime = DateTimeOffset.UtcNow;

        // Subscribing here sends every OnPropertyChanged call through the debounced save check.
        PropertyChanged += OnPropertyChangedAsync;
    }

    protected void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null
    )
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private Func<Task>? _saveAction;
    private DateTime _lastChangeTime;
    private CancellationTokenSource _debounceCts = new();

    public void SetSaveAction(Func<Task> saveAction) {
        _saveAction = saveAction;
    }

    /// <summary>
    /// Each call cancels the previous delay and stamps its own change time under the lock; for
    /// example, edits at 0 ms and 200 ms leave only the second edit to save, at about 700 ms.
    /// </summary>
    private async void OnPropertyChangedAsync(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(IsLoading) || !IsPersisted || _saveAction == null)
            return;

        DateTime changeTime;
        lock (_saveLock) {
            _lastChangeTime = changeTime = DateTime.UtcNow;
            _debounceCts.Cancel();
            _debounceCts = new CancellationTokenSource();
        }

        try {
            await Task.Delay(500, _debounceCts.Token).ConfigureAwait(false);

            lock (_saveLock) {
                // A newer edit may have started its own delay without cancelling this one in time,
                // so the save only runs when no change has come since this one.
                if (_lastChangeTime != changeTime)
                    return;
            }

            await _saveAction().ConfigureAwait(false);
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            // An async void handler has no caller to observe exceptions, so save failures are only
            // logged.
            Console.WriteLine($"[AutoSave Error] Failed to auto-save: {ex.Message}");
        }
    }

    ~BaseModel() {
        PropertyChanged -= OnPropertyChangedAsync;
        _debounceCts.Dispose();
    }
}
