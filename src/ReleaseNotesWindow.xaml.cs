using System.Windows;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class ReleaseNotesWindow : Window
{
    public ReleaseNotesWindow(string version, string markdown)
    {
        InitializeComponent();
        LocalizationManager.ApplyFlowDirection(this);
        Title = LocalizationManager.Get("ReleaseNotesTitle");
        VersionText.Text = LocalizationManager.Format("ReleaseNotesVersion", version);
        NotesTextBox.Text = markdown;
        CloseButton.Content = LocalizationManager.Get("Close");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
