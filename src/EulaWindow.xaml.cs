using System.Windows;
using SymbolTracker.Legal;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class EulaWindow : Window
{
    private readonly LegalDocumentPack _pack;

    public EulaWindow(LegalDocumentPack pack)
    {
        _pack = pack;
        InitializeComponent();
        LocalizationManager.ApplyFlowDirection(this);
        ApplyLocalizedUi();
        // Set after ApplyLocalizedUi; only the localized labels depend on the current culture, not
        // the body text.
        EulaBodyTextBox.Text = _pack.EulaMarkdown;
    }

    /// <summary>
    /// Exposed so the caller can read which EULA version this dialog showed.
    /// </summary>
    public LegalDocumentPack Pack => _pack;

    private void ApplyLocalizedUi()
    {
        Title = L("EulaWindowTitle");
        TitleText.Text = L("EulaWindowHeading");
        IntroText.Text = LocalizationManager.Format(
            "EulaWindowIntro",
            _pack.RequiredEulaVersion,
            _pack.Meta.EffectiveDate);
        AgreeCheckText.Text = L("EulaAgreeCheckbox");
        ViewTermsButton.Content = L("ViewTerms");
        ViewPrivacyButton.Content = L("ViewPrivacy");
        DeclineButton.Content = L("EulaDecline");
        AcceptButton.Content = L("EulaAccept");
    }

    private static string L(string key) => LocalizationManager.Get(key);

    private void AgreeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Accept is usable only while the box is ticked; an indeterminate state counts as
        // unticked.
        AcceptButton.IsEnabled = AgreeCheckBox.IsChecked == true;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the checkbox test in case the click arrives while the box is unticked.
        if (AgreeCheckBox.IsChecked != true)
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ViewTerms_Click(object sender, RoutedEventArgs e)
    {
        // Owned by this dialog and shown modally, so the EULA stays blocked until it closes.
        var window = new LegalDocumentWindow(LegalDocumentKind.Terms, _pack)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void ViewPrivacy_Click(object sender, RoutedEventArgs e)
    {
        var window = new LegalDocumentWindow(LegalDocumentKind.Privacy, _pack)
        {
            Owner = this
        };
        window.ShowDialog();
    }
}
