/*
 * Shows a picked file before sending and reports whether the user chose to send it. The
 * constructor fills the labels from the file name and starts loading the preview without waiting
 * for it. Images are read fully into memory so they can be shown along with their size. Callers
 * await WaitForDecisionAsync, which completes once: true on Send, false on Cancel or when the page
 * goes away without a choice.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Obrilia.Views;

public partial class MediaPreviewPage : ContentPage
{
    private readonly FileResult _file;
    private readonly bool _isImage;
    private readonly TaskCompletionSource<bool> _completion = new();
    private bool _resultSet;

    public MediaPreviewPage(FileResult file, bool isImage)
    {
        InitializeComponent();

        _file = file;
        _isImage = isImage;

        ConfigurePreview();
        // Not awaited; any failure is caught inside and shown as "Preview unavailable".
        _ = LoadPreviewAsync();
    }

    public Task<bool> WaitForDecisionAsync() => _completion.Task;

    private void ConfigurePreview()
    {
        var fileName = Path.GetFileName(_file.FileName);

        PreviewSubtitle.Text = _isImage
            ? "Review your image before sending"
            : "Review your file before sending";

        FileNameLabel.Text = fileName;
        FileNameFooter.Text = fileName;

        FileMetaFooter.Text = _isImage
            ? "Image ready to send"
            : "File ready to send";

        FileDetailsLabel.Text = _isImage
            ? "Image ready to send"
            : "File ready to send";

        ImagePreviewContainer.IsVisible = _isImage;
        FilePreviewContainer.IsVisible = !_isImage;
    }

    private async Task LoadPreviewAsync()
    {
        try
        {
            await using var stream = await _file.OpenReadAsync();

            if (_isImage)
            {
                using var memory = new MemoryStream();
                await stream.CopyToAsync(memory);

                // Keeping the bytes means each call of the stream factory gets a fresh stream over
                // the same data, not the file stream that is disposed when this method ends.
                var bytes = memory.ToArray();

                PreviewImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                FileDetailsLabel.Text = FormatByteSize(bytes.Length);
                FileMetaFooter.Text = FormatByteSize(bytes.Length);
                return;
            }

            // For example ".pdf file"; a name with no extension gives " file".
            FileDetailsLabel.Text = $"{Path.GetExtension(_file.FileName)} file";
        }
        catch
        {
            FileDetailsLabel.Text = "Preview unavailable";
            FileMetaFooter.Text = "Preview unavailable";
        }
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        SetResult(false);
        await Navigation.PopAsync();
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        // Disabling the button blocks a second tap while the page is being popped.
        SendButton.IsEnabled = false;
        SetResult(true);
        await Navigation.PopAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Leaving by back navigation without a choice counts as cancel; after Send or Cancel the
        // flag is already set, so the result stays.
        if (!_resultSet)
        {
            SetResult(false);
        }
    }

    private void SetResult(bool result)
    {
        if (_resultSet)
            return;

        _resultSet = true;
        _completion.TrySetResult(result);
    }

    private static string FormatByteSize(long bytes)
    {
        if (bytes <= 0)
            return "0 B";

        if (bytes < 1024)
            return $"{bytes} B";

        // For example, 1536 bytes gives 1.5 KB and 2621440 bytes gives 2.5 MB.
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024d:0.#} KB";

        return $"{bytes / 1024d / 1024d:0.#} MB";
    }
}
