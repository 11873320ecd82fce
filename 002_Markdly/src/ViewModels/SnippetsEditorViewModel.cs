/*
 * Loads the snippet library and its variables from the service into observable row lists, lets the
 * view edit those rows in place, and writes them back only on Save. Selected tracks the row shown
 * in the right pane and gates the remove command. Save drops rows with a blank trigger or variable
 * name, replaces both stores, records counts and asks the host to close. Cancel only closes,
 * leaving the service untouched. Reset is the exception: it changes the service at once, before
 * any Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Markdly.Services;
using TalviDex;

namespace Markdly.ViewModels;

/// <summary>
/// Live list editor for the snippet library. Edits stay on the rows;
/// Save writes them back to <see cref="SnippetService"/> in one go.
/// </summary>
public sealed class SnippetsEditorViewModel : ViewModelBase
{
    private readonly SnippetService _service;
    private readonly AnalyticsService? _analytics;

    public ObservableCollection<SnippetRow> Snippets { get; } = new();
    public ObservableCollection<VariableRow> Variables { get; } = new();

    public SnippetsEditorViewModel(SnippetService service, AnalyticsService? analytics = null)
    {
        _service = service;
        _analytics = analytics;
        foreach (var snippet in _service.GetAll())
            Snippets.Add(new SnippetRow(snippet.Id, snippet.Name, snippet.Trigger, snippet.Body));
        // Variables are sorted ordinally by key so the list order stays the same each time the
        // editor opens.
        foreach (var kv in _service.GetVariables().OrderBy(k => k.Key, StringComparer.Ordinal))
            Variables.Add(new VariableRow(kv.Key, kv.Value));

        // This is null when the library is empty, which leaves the remove command disabled.
        Selected = Snippets.FirstOrDefault();

        AddSnippetCommand = new RelayCommand(AddSnippet);
        RemoveSnippetCommand = new RelayCommand(RemoveSnippet, () => Selected is not null);
        AddVariableCommand = new RelayCommand(() => Variables.Add(new VariableRow("", "")));
        ResetCommand = new RelayCommand(ResetToDefaults);
    }

    private SnippetRow? _selected;
    /// <summary>The snippet whose editor page is shown in the right pane.</summary>
    public SnippetRow? Selected
    {
        get => _selected;
        // The null-conditional matters because the constructor assigns Selected before
        // RemoveSnippetCommand exists.
        set { if (SetField(ref _selected, value)) { OnPropertyChanged(nameof(HasSelection)); RemoveSnippetCommand?.RaiseCanExecuteChanged(); } }
    }
    public bool HasSelection => Selected is not null;

    public RelayCommand AddSnippetCommand { get; }
    public RelayCommand RemoveSnippetCommand { get; }
    public RelayCommand AddVariableCommand { get; }
    public RelayCommand ResetCommand { get; }

    public event Action? CloseRequested;

    private void AddSnippet()
    {
        // Each new row gets a fresh id, and its non-blank trigger means Save keeps it even if the
        // user never edits it.
        var row = new SnippetRow(Guid.NewGuid(), "New snippet", ";new", "");
        Snippets.Add(row);
        Selected = row;
    }

    private void RemoveSnippet()
    {
        if (Selected is null) return;
        var index = Snippets.IndexOf(Selected);
        Snippets.Remove(Selected);
        // Selects the row that moved into the removed row's place, or the new last row. For
        // example, removing index 4 of 5 leaves 4 rows and Min(4, 3) selects index 3; removing
        // index 1 selects the row that was at index 2.
        Selected = Snippets.Count > 0 ? Snippets[Math.Min(index, Snippets.Count - 1)] : null;
    }

    private void ResetToDefaults()
    {
        // The service is reset immediately, so a later Cancel does not undo it. Snippets are
        // reloaded from the service, while the variable list is only emptied.
        _service.ResetToDefaults();
        Snippets.Clear();
        foreach (var snippet in _service.GetAll())
            Snippets.Add(new SnippetRow(snippet.Id, snippet.Name, snippet.Trigger, snippet.Body));
        Variables.Clear();
        Selected = Snippets.FirstOrDefault();
    }

    public void Save()
    {
        // Rows with a blank trigger are dropped without notice; a null name or body is saved as an
        // empty string.
        var snippets = Snippets
            .Where(r => !string.IsNullOrWhiteSpace(r.Trigger))
            .Select(r => new Snippet
            {
                Id = r.Id,
                Name = r.Name ?? "",
                Trigger = r.Trigger ?? "",
                Body = r.Body ?? "",
            })
            .ToList();
        _service.ReplaceAll(snippets);

        // Names are trimmed but values are not; a blank name drops the row, and a null value
        // becomes empty.
        var variables = Variables
            .Where(v => !string.IsNullOrWhiteSpace(v.Name))
            .Select(v => new System.Collections.Generic.KeyValuePair<string, string>(v.Name!.Trim(), v.Value ?? ""));
        _service.ReplaceVariables(variables);

        _analytics?.Track("snippets_edited", new System.Collections.Generic.Dictionary<string, object>
        {
            ["count"] = snippets.Count,
            ["variables"] = Variables.Count,
        });
        CloseRequested?.Invoke();
    }

    public void Cancel() => CloseRequested?.Invoke();
}

/// <summary>
/// One editable snippet. Keeps the stable <see cref="Id"/> so Save can rebuild
/// the snippet without depending on row order.
/// </summary>
public sealed class SnippetRow : ViewModelBase
{
    private string? _name;
    private string? _trigger;
    private string? _body;

    /// <summary>
    /// The fields are set directly, so building a row raises no change notifications.
    /// </summary>
    public SnippetRow(Guid id, string? name, string? trigger, string? body)
    {
        Id = id;
        _name = name;
        _trigger = trigger;
        _body = body;
    }

    public Guid Id { get; }

    public string? Name
    {
        get => _name;
        // Display depends on both Name and Trigger, so each setter also raises it.
        set { if (SetField(ref _name, value)) OnPropertyChanged(nameof(Display)); }
    }

    public string? Trigger
    {
        get => _trigger;
        set { if (SetField(ref _trigger, value)) OnPropertyChanged(nameof(Display)); }
    }

    public string? Body { get => _body; set => SetField(ref _body, value); }

    /// <summary>
    /// For example, name "Date" with trigger ";d" gives "Date  ·  ;d"; with a blank name it gives
    /// just ";d".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? (Trigger ?? "") : $"{Name}  ·  {Trigger}";
}

/// <summary>
/// One editable variable; its name may stay blank until Save filters such rows out.
/// </summary>
public sealed class VariableRow : ViewModelBase
{
    private string? _name;
    private string? _value;

    public VariableRow(string? name, string? value)
    {
        _name = name;
        _value = value;
    }

    public string? Name { get => _name; set => SetField(ref _name, value); }
    public string? Value { get => _value; set => SetField(ref _value, value); }
}
