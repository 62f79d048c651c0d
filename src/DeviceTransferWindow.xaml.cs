using System;
using System.Threading.Tasks;
using System.Windows;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class DeviceTransferWindow : Window
{
    /// <summary>
    /// Awaited with the trimmed code; a throw keeps the dialog open and shows the exception
    /// message.
    /// </summary>
    private readonly Func<string, Task> _confirm;
    private bool _busy;

    public DeviceTransferWindow(string message, string initialCode, Func<string, Task> confirm)
    {
        _confirm = confirm;

        InitializeComponent();
        LocalizationManager.ApplyFlowDirection(this);

        Title = L("DeviceTransferCodeTitle");
        MessageText.Text = message;
        CodeLabel.Text = L("DeviceTransferCodeLabel");
        CancelButton.Content = L("DeviceTransferCancel");
        VerifyButton.Content = L("DeviceTransferVerify");
        CodeTextBox.Text = initialCode ?? string.Empty;

        Loaded += (_, _) =>
        {
            CodeTextBox.Focus();
            CodeTextBox.SelectAll();
        };
    }

    /// <summary>
    /// Guard stops a second click from starting another confirm while one is still awaiting.
    /// </summary>
    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var code = CodeTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ErrorText.Text = L("DeviceTransferEnterCode");
            CodeTextBox.Focus();
            return;
        }

        // Both buttons are disabled during the await so the dialog cannot be cancelled or closed
        // mid-confirm.
        _busy = true;
        VerifyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ErrorText.Text = string.Empty;

        try
        {
            await _confirm(code);
            // Only reached when confirm completes without throwing; setting DialogResult also ends
            // ShowDialog.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            CodeTextBox.SelectAll();
            CodeTextBox.Focus();
        }
        finally
        {
            // Runs after success too, though the window is already closed by then.
            _busy = false;
            VerifyButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static string L(string key) => LocalizationManager.Get(key);
}
