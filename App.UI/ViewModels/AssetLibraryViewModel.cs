using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using App.Core.Models;
using App.Core.Mvvm;
using App.Core.Services;
using App.UI.Dialogs;

namespace App.UI.ViewModels;

/// <summary>
/// Drives the Asset Library: subjects → topics → media files. Add/Rename/Delete operate on
/// the <see cref="IAssetLibraryService"/> (manifest metadata) and the file operations it delegates to.
/// </summary>
public class AssetLibraryViewModel : ObservableObject
{
    private readonly IAssetLibraryService _service;
    private AssetSubject? _selectedSubject;
    private AssetTopic? _selectedTopic;
    private bool _isAddingSubject;
    private bool _isAddingTopic;
    private string _newSubjectName = "";
    private string _newTopicName = "";
    private object? _renameTarget;
    private string _renameText = "";
    private string? _statusMessage;

    public ObservableCollection<AssetSubject> Subjects { get; } = new();
    public ObservableCollection<AssetItem> Items { get; } = new();

    public AssetLibraryViewModel(IAssetLibraryService service)
    {
        _service = service;
        // Command parameters are cast without checks, so the view must bind these commands to the
        // matching model type or the cast throws.
        SelectSubjectCommand = new RelayCommand(p => SelectSubject((AssetSubject)p!));
        SelectTopicCommand = new RelayCommand(p => SelectTopic((AssetTopic)p!));
        // GoBack is available only while a subject is selected, which makes the root list the
        // floor of navigation.
        GoBackCommand = new RelayCommand(GoBack, () => SelectedSubject is not null);
        ChooseAssetCommand = new RelayCommand(p => AssetChosen?.Invoke(this, ((AssetItem)p!).AbsolutePath));

        BeginAddSubjectCommand = new RelayCommand(() => { NewSubjectName = ""; IsAddingSubject = true; });
        // The command stays disabled for empty or whitespace names; the value is trimmed again
        // before it is stored.
        ConfirmAddSubjectCommand = new RelayCommand(ConfirmAddSubject, () => !string.IsNullOrWhiteSpace(NewSubjectName));
        CancelAddSubjectCommand = new RelayCommand(() => IsAddingSubject = false);

        BeginAddTopicCommand = new RelayCommand(() => { NewTopicName = ""; IsAddingTopic = true; },
            () => SelectedSubject is not null);
        ConfirmAddTopicCommand = new RelayCommand(ConfirmAddTopic, () => !string.IsNullOrWhiteSpace(NewTopicName));
        CancelAddTopicCommand = new RelayCommand(() => IsAddingTopic = false);

        BeginRenameCommand = new RelayCommand(p =>
        {
            RenameTarget = p;
            RenameText = p switch
            {
                AssetSubject s => s.Name,
                AssetTopic t => t.Name,
                AssetItem i => System.IO.Path.GetFileNameWithoutExtension(i.FileName),
                _ => ""
            };
        });
        ConfirmRenameCommand = new RelayCommand(ConfirmRename, () => !string.IsNullOrWhiteSpace(RenameText));
        // A null RenameTarget means no rename is in progress.
        CancelRenameCommand = new RelayCommand(() => RenameTarget = null);

        DeleteSubjectCommand = new RelayCommand(p => DeleteSubject((AssetSubject)p!));
        DeleteTopicCommand = new RelayCommand(p => DeleteTopic((AssetTopic)p!));
        DeleteAssetCommand = new RelayCommand(p => DeleteAsset((AssetItem)p!));
        ImportAssetCommand = new RelayCommand(ImportAsset, () => SelectedTopic is not null);
        ExportSubjectCommand = new RelayCommand(p => ExportSubject((AssetSubject)p!));
        ImportSubjectCommand = new RelayCommand(ImportSubjectFromZip);

        Refresh();
    }

    public event EventHandler<string>? AssetChosen;

    public AssetSubject? SelectedSubject
    {
        get => _selectedSubject;
        private set
        {
            if (SetProperty(ref _selectedSubject, value))
            {
                OnPropertyChanged(nameof(Breadcrumb));
                OnPropertyChanged(nameof(IsShowingTopics));
                OnPropertyChanged(nameof(IsShowingAssets));
            }
        }
    }

    public AssetTopic? SelectedTopic
    {
        get => _selectedTopic;
        private set
        {
            if (SetProperty(ref _selectedTopic, value))
            {
                OnPropertyChanged(nameof(Breadcrumb));
                OnPropertyChanged(nameof(IsShowingTopics));
                OnPropertyChanged(nameof(IsShowingAssets));
            }
        }
    }

    /// <summary>
    /// The view shows topics only when a subject is selected but no topic; a selected topic always
    /// means the asset view.
    /// </summary>
    public bool IsShowingTopics => SelectedSubject is not null && SelectedTopic is null;
    public bool IsShowingAssets => SelectedTopic is not null;

    public string Breadcrumb
    {
        get
        {
            var s = SelectedSubject;
            var t = SelectedTopic;
            if (s is null) return "Assets";
            return t is null ? "Assets › " + s.Name : "Assets › " + s.Name + " › " + t.Name;
        }
    }

    public bool IsAddingSubject { get => _isAddingSubject; set => SetProperty(ref _isAddingSubject, value); }
    public string NewSubjectName { get => _newSubjectName; set => SetProperty(ref _newSubjectName, value); }
    public bool IsAddingTopic { get => _isAddingTopic; set => SetProperty(ref _isAddingTopic, value); }
    public string NewTopicName { get => _newTopicName; set => SetProperty(ref _newTopicName, value); }
    public object? RenameTarget { get => _renameTarget; private set => SetProperty(ref _renameTarget, value); }
    public string RenameText { get => _renameText; set => SetProperty(ref _renameText, value); }
    public string? StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public RelayCommand SelectSubjectCommand { get; }
    public RelayCommand SelectTopicCommand { get; }
    public RelayCommand GoBackCommand { get; }
    public RelayCommand ChooseAssetCommand { get; }
    public RelayCommand BeginAddSubjectCommand { get; }
    public RelayCommand ConfirmAddSubjectCommand { get; }
    public RelayCommand CancelAddSubjectCommand { get; }
    public RelayCommand BeginAddTopicCommand { get; }
    public RelayCommand ConfirmAddTopicCommand { get; }
    public RelayCommand CancelAddTopicCommand { get; }
    public RelayCommand BeginRenameCommand { get; }
    public RelayCommand ConfirmRenameCommand { get; }
    public RelayCommand CancelRenameCommand { get; }
    public RelayCommand DeleteSubjectCommand { get; }
    public RelayCommand DeleteTopicCommand { get; }
    public RelayCommand DeleteAssetCommand { get; }
    public RelayCommand ImportAssetCommand { get; }
    public RelayCommand ExportSubjectCommand { get; }
    public RelayCommand ImportSubjectCommand { get; }

    public void Refresh()
    {
        var manifest = _service.Load();
        Subjects.Clear();
        foreach (var subject in manifest.Subjects.OrderBy(s => s.Order))
            Subjects.Add(subject);

        // The previous selection is matched by Id against the reloaded subjects, because Load
        // returns new objects; if the subject no longer exists, the selection falls back to null.
        SelectedSubject = SelectedSubject is null ? null : Subjects.FirstOrDefault(s => s.Id == SelectedSubject.Id);
        RefreshTopicSelection();
    }

    private void RefreshTopicSelection()
    {
        // Runs after the subject is re-resolved, so the topic lookup reads the fresh subject's
        // Topics; a topic that is gone, or has no subject, clears to null and the breadcrumb
        // returns to the topic list.
        SelectedTopic = SelectedTopic is null || SelectedSubject is null
            ? null
            : SelectedSubject.Topics.FirstOrDefault(t => t.Id == SelectedTopic.Id);
        ReloadItems();
    }

    private void SelectSubject(AssetSubject subject)
    {
        SelectedSubject = subject;
        SelectedTopic = null;
    }

    private void SelectTopic(AssetTopic topic)
    {
        SelectedTopic = topic;
        ReloadItems();
    }

    private void ReloadItems()
    {
        Items.Clear();
        // An empty Items list while no topic is selected is what the topic view expects.
        if (SelectedSubject is null || SelectedTopic is null) return;
        foreach (var item in _service.GetItems(SelectedSubject.Id, SelectedTopic.Id))
            Items.Add(item);
    }

    private void GoBack()
    {
        // Steps back one level: topic to subject, then subject to root.
        if (SelectedTopic is not null) SelectedTopic = null;
        else SelectedSubject = null;
    }

    private void ConfirmAddSubject()
    {
        _service.AddSubject(NewSubjectName.Trim());
        IsAddingSubject = false;
        Refresh();
    }

    private void ConfirmAddTopic()
    {
        if (SelectedSubject is null) return;
        _service.AddTopic(SelectedSubject.Id, NewTopicName.Trim());
        IsAddingTopic = false;
        Refresh();
    }

    private void ConfirmRename()
    {
        switch (RenameTarget)
        {
            case AssetSubject subject:
                _service.RenameSubject(subject.Id, RenameText.Trim());
                break;
            // Topics and items are renamed through the current selection's ids, so a topic rename
            // needs a selected subject and an item rename needs both; otherwise nothing is
            // renamed, but the rename prompt still closes.
            case AssetTopic topic when SelectedSubject is not null:
                _service.RenameTopic(SelectedSubject.Id, topic.Id, RenameText.Trim());
                break;
            case AssetItem item when SelectedSubject is not null && SelectedTopic is not null:
                // The item rename passes only the name without an extension; BeginRename strips
                // the extension when it fills the text, so "intro.mp4" is offered as "intro".
                _service.RenameItem(SelectedSubject.Id, SelectedTopic.Id, item.FileName, RenameText.Trim(), out var msg);
                StatusMessage = msg;
                break;
        }

        RenameTarget = null;
        Refresh();
    }

    private void DeleteSubject(AssetSubject subject)
    {
        if (!ConfirmDelete($"Delete subject \"{subject.Name}\"? This removes all {subject.Topics.Count} topic(s) and every image/video inside them.")) return;
        _service.DeleteSubject(subject.Id);
        // Cleared before Refresh so Refresh does not try to re-match the deleted subject; the same
        // holds for the topic in DeleteTopic.
        if (SelectedSubject?.Id == subject.Id) SelectedSubject = null;
        Refresh();
    }

    private void DeleteTopic(AssetTopic topic)
    {
        if (SelectedSubject is null) return;
        if (!ConfirmDelete($"Delete topic \"{topic.Name}\" and everything inside it?")) return;
        _service.DeleteTopic(SelectedSubject.Id, topic.Id);
        if (SelectedTopic?.Id == topic.Id) SelectedTopic = null;
        Refresh();
    }

    private void DeleteAsset(AssetItem item)
    {
        if (SelectedSubject is null || SelectedTopic is null) return;
        if (!ConfirmDelete($"Delete \"{item.FileName}\"?")) return;
        _service.DeleteItem(SelectedSubject.Id, SelectedTopic.Id, item.FileName);
        // Only the item list is reloaded; the manifest of subjects and topics is left as it is.
        ReloadItems();
    }

    private static bool ConfirmDelete(string message)
    {
        // The dialog is owned by the active window, such as an open picker, and falls back to
        // MainWindow when no window is active.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        return CenteredMessageBox.Show(owner, message, "Delete", MessageBoxButton.YesNo,
                   MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void ImportAsset()
    {
        if (SelectedSubject is null || SelectedTopic is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add to Asset Library",
            Multiselect = true,
            Filter = "All supported (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.mp4;*.mov;*.avi;*.wmv;*.mkv)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.mp4;*.mov;*.avi;*.wmv;*.mkv" +
                     "|Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" +
                     "|Video/GIF (*.mp4;*.mov;*.avi;*.wmv;*.mkv;*.gif)|*.mp4;*.mov;*.avi;*.wmv;*.mkv;*.gif"
        };
        if (dialog.ShowDialog() != true) return;

        // When several files are imported, only the first non-null message is kept, so later
        // files' messages are dropped from the status line.
        string? firstMessage = null;
        foreach (var file in dialog.FileNames)
        {
            _service.ImportFile(SelectedSubject.Id, SelectedTopic.Id, file, out var msg);
            firstMessage ??= msg;
        }

        StatusMessage = firstMessage;
        ReloadItems();
    }

    private void ExportSubject(AssetSubject subject)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Subject",
            FileName = subject.Name,
            Filter = "Assets Library export (*.ntassets)|*.ntassets"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            _service.ExportSubject(subject.Id, dialog.FileName);
            StatusMessage = $"Exported \"{subject.Name}\" to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    private void ImportSubjectFromZip()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Subject",
            Filter = "Assets Library export (*.ntassets)|*.ntassets"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Determine if this zip's subject name already exists locally — if so, the importer
            // will merge into it rather than creating a duplicate.
            var zipSubjectName = GetSubjectNamePreview(dialog.FileName);
            // Must run before ImportSubjectFromZip; afterwards the imported name would always
            // exist locally and every import would report a merge.
            var merging = _service.Load().Subjects.Any(s =>
                string.Equals(s.Name.Trim(), zipSubjectName, StringComparison.OrdinalIgnoreCase));

            var subject = _service.ImportSubjectFromZip(dialog.FileName);
            StatusMessage = merging
                ? $"Merged into your existing \"{subject.Name}\" subject."
                : $"Imported \"{subject.Name}\" as a new subject.";
            Refresh();
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns "" on any failure, and when subject.json is absent, so the preview never blocks the
    /// import; the import itself raises the real error, which becomes the status message.
    /// </summary>
    private static string GetSubjectNamePreview(string zipPath)
    {
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var subjectEntry = archive.GetEntry("subject.json");
            if (subjectEntry is null) return "";
            using var stream = subjectEntry.Open();
            var loaded = System.Text.Json.JsonSerializer.Deserialize<AssetSubject>(stream);
            // Trimmed to match the Trim comparison against local subject names, so "Maths " in the
            // archive still counts as a merge with a local "Maths".
            return loaded?.Name.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
