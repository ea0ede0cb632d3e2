namespace PelreZo.DatabaseUtility.Gui.Services;

/// <summary>
/// What the layout shows above the pages: a message, the progress of an operation, its result or a question.
/// Titles and labels are translation keys.
/// </summary>
public sealed class OperationService
{
    private TaskCompletionSource<bool>? _confirmation;
    private string _progressTitle = string.Empty;

    /// <summary>Raised whenever what is shown changes.</summary>
    public event Action? Changed;

    /// <summary>Gets the title key of what is shown, or null when nothing is shown.</summary>
    public string? Title { get; private set; }

    public string Message { get; private set; } = string.Empty;

    /// <summary>Gets the percent while an operation runs, else null.</summary>
    public int? Percent { get; private set; }

    /// <summary>Gets whether a shown result succeeded; null when no result is shown.</summary>
    public bool? IsSuccess { get; private set; }

    /// <summary>Gets the label key of the confirm button while a question is shown, else null.</summary>
    public string? ConfirmLabel { get; private set; }

    public string? CancelLabel { get; private set; }

    public void ShowMessage(string title, string message) => Show(title, message, null, null);

    public void BeginProgress(string title, string step)
    {
        _progressTitle = title;
        Show(title, step, 0, null);
    }

    public void UpdateProgress(string step, int percent) => Show(_progressTitle, step, percent, null);

    public void ShowResult(string title, string message, bool isSuccess) => Show(title, message, null, isSuccess);

    public Task<bool> ConfirmAsync(string title, string message, string confirmLabel, string cancelLabel)
    {
        Show(title, message, null, null, confirmLabel, cancelLabel);
        _confirmation = new TaskCompletionSource<bool>();
        return _confirmation.Task;
    }

    /// <summary>Closes what is shown; a question is answered with <paramref name="confirmed"/>.</summary>
    public void Close(bool confirmed = false)
    {
        var confirmation = _confirmation;
        _confirmation = null;
        Show(null, string.Empty, null, null);
        confirmation?.TrySetResult(confirmed);
    }

    private void Show(string? title, string message, int? percent, bool? isSuccess,
        string? confirmLabel = null, string? cancelLabel = null)
    {
        Title = title;
        Message = message;
        Percent = percent;
        IsSuccess = isSuccess;
        ConfirmLabel = confirmLabel;
        CancelLabel = cancelLabel;
        Changed?.Invoke();
    }
}
