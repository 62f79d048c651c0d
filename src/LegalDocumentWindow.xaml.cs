using System.Windows;
using SymbolTracker.Legal;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class LegalDocumentWindow : Window
{
    public LegalDocumentWindow(LegalDocumentKind kind, LegalDocumentPack? pack = null)
    {
        InitializeComponent();
        LocalizationManager.ApplyFlowDirection(this);

        // Only used when neither a pack nor a current pack is available.
        var locale = LocalizationManager.EffectiveCulture.TwoLetterISOLanguageName;
        // An explicit pack wins, so the viewer matches the EULA dialog that opened it.
        var loaded = pack ?? LegalDocuments.Current;
        if (loaded is not null)
        {
            Title = loaded.GetTitle(kind);
            DocumentBodyTextBox.Text = loaded.GetMarkdown(kind);
        }
        else
        {
            Title = LegalDocuments.GetTitle(kind, locale);
            DocumentBodyTextBox.Text = LegalDocuments.GetMarkdown(kind, locale);
        }

        // Heading repeats the window title taken from whichever source was used.
        DocumentTitleText.Text = Title;
        CloseButton.Content = LocalizationManager.Get("Close");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
