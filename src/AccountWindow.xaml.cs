/*
 * Manages the user's account and app settings in one modal window. While signed out it offers
 * sign-in, registration and password-reset tabs; while signed in it offers plan refresh, sign-out
 * and account deletion; it also handles language choice, legal documents and update checks. Every
 * action that calls out to AccountService or the update check sets the shared _busy flag and calls
 * SetBusy(true), then undoes both in a finally block, so only one such operation runs at a time.
 * After each account change, RefreshUi rebuilds the visible panel from AccountService state.
 * Sign-in and registration share RunAuthAsync, which closes the window with DialogResult true once
 * the account is Pro.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SymbolTracker.Legal;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class AccountWindow : Window
{
    /// <summary>
    /// Upper bound checked by IsValidEmail before any parsing is tried.
    /// </summary>
    private const int MaxEmailLength = 320;
    /// <summary>
    /// Both RunAuthAsync and ResetPassword_Click enforce these bounds, and they are also passed
    /// into the localized error text, so changing a value here changes both the rule and the
    /// message.
    /// </summary>
    private const int MinPasswordLength = 8;
    private const int MaxPasswordLength = 200;

    /// <summary>
    /// Source of IsSignedIn, IsPro and Email; the window reads these again after every call rather
    /// than keeping its own copy.
    /// </summary>
    private readonly AccountService _accountService;
    /// <summary>
    /// Supplied by the caller and run with the normalized language code just before the application
    /// restarts.
    /// </summary>
    private readonly Action<string> _saveLanguagePreference;
    /// <summary>
    /// Re-entrancy guard checked at the top of each async handler and in RunAuthAsync; it is
    /// cleared only in finally blocks, so a failed call cannot leave the window locked.
    /// </summary>
    private bool _busy;

    public AccountWindow(AccountService accountService, Action<string> saveLanguagePreference)
    {
        // Must run first, because every following step uses the named elements it creates.
        InitializeComponent();
        _accountService = accountService;
        _saveLanguagePreference = saveLanguagePreference;
        LocalizationManager.ApplyFlowDirection(this);
        ApplyLocalizedStaticUi();
        PopulateLanguageCombo();
        // Picks the signed-in panel or the signed-out tabs before the window is first shown.
        RefreshUi();
        // This sets which sign-in tab button answers Enter. It depends on SignedOutTabs.IsVisible,
        // which is false until the window is shown, so it is run again whenever that changes, from
        // RefreshUi and on tab changes.
        UpdateDefaultButton();
        SignedOutTabs.IsVisibleChanged += (_, _) => UpdateDefaultButton();
    }

    /// <summary>
    /// Fills every fixed caption from localization keys once, at construction. A new language takes
    /// effect through a restart, not by running this again.
    /// </summary>
    private void ApplyLocalizedStaticUi()
    {
        Title = L("AccountTitle");
        AccountTab.Header = L("AccountTab");
        SettingsTab.Header = L("SettingsTab");
        UpdateTab.Header = L("UpdateTab");
        SignInTab.Header = L("SignInTab");
        RegisterTab.Header = L("RegisterTab");
        ResetPasswordTab.Header = L("ResetPasswordTab");

        SignInEmailLabel.Text = L("Email");
        SignInPasswordLabel.Text = L("Password");
        SignInButton.Content = L("SignIn");
        ForgotPasswordLinkButton.Content = L("ForgotPassword");

        RegisterEmailLabel.Text = L("Email");
        RegisterPasswordLabel.Text = L("PasswordMin8");
        RegisterConfirmPasswordLabel.Text = L("ConfirmPassword");
        RegisterButton.Content = L("CreateFreeAccount");

        ResetPasswordHelpText.Text = L("ResetPasswordHelp");
        ResetEmailLabel.Text = L("Email");
        SendResetCodeButton.Content = L("SendResetCode");
        ResetCodeLabel.Text = L("ResetCode");
        ResetNewPasswordLabel.Text = L("NewPasswordMin8");
        ResetConfirmPasswordLabel.Text = L("ConfirmNewPassword");
        ResetPasswordButton.Content = L("SetNewPassword");

        RefreshPlanExplanationText.Text = L("RefreshPlanExplanation");
        RefreshPlanButton.Content = L("RefreshPlan");
        SignOutButton.Content = L("SignOut");
        BillingNoteText.Text = L("BillingNotConnected");

        // The delete-account and legal controls are treated as possibly absent here, and again in
        // SetBusy, ClearPasswordFields and DeleteAccount_Click, so a missing element is skipped
        // instead of throwing.
        if (DeleteAccountSectionTitleText != null)
        {
            DeleteAccountSectionTitleText.Text = L("DeleteAccountSectionTitle");
        }

        if (DeleteAccountHelpText != null)
        {
            DeleteAccountHelpText.Text = L("DeleteAccountHelp");
        }

        if (DeleteAccountPasswordLabel != null)
        {
            DeleteAccountPasswordLabel.Text = L("Password");
        }

        if (DeleteAccountButton != null)
        {
            DeleteAccountButton.Content = L("DeleteAccount");
        }

        LanguageLabel.Text = L("LanguageLabel");
        LanguageHelpText.Text = L("LanguageHelp");
        ApplyLanguageButton.Content = L("ApplyLanguage");

        if (LegalSectionTitleText != null)
        {
            LegalSectionTitleText.Text = L("LegalSectionTitle");
        }

        if (ViewEulaButton != null)
        {
            ViewEulaButton.Content = L("ViewEula");
        }

        if (ViewTermsButton != null)
        {
            ViewTermsButton.Content = L("ViewTerms");
        }

        if (ViewPrivacyButton != null)
        {
            ViewPrivacyButton.Content = L("ViewPrivacy");
        }

        CurrentVersionText.Text = LocalizationManager.Format("CurrentVersionFormat", App.GetCurrentVersionDisplay());
        CheckForUpdatesButton.Content = L("CheckForUpdates");
        CloseButton.Content = L("Close");
    }

    /// <summary>
    /// While the check runs, SetBusy disables the inputs, so the user cannot start a second check
    /// or an account action alongside it.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        SetBusy(true);
        try
        {
            // notifyWhenCurrent is true because the user asked for this check, so a "no update"
            // result is reported rather than kept silent.
            await App.CheckForUpdatesAsync(this, notifyWhenCurrent: true);
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    private void ViewEula_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.Eula);
    }

    private void ViewTerms_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.Terms);
    }

    private void ViewPrivacy_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.Privacy);
    }

    /// <summary>
    /// Owner is set so the modal dialog belongs to this window and blocks it until it is closed.
    /// </summary>
    private void ShowLegalDocument(LegalDocumentKind kind)
    {
        var dialog = new LegalDocumentWindow(kind, null)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Selects the option whose code matches the stored preference, ignoring case; an unmatched
    /// code selects the first option. LanguageOptions must therefore hold at least one entry.
    /// </summary>
    private void PopulateLanguageCombo()
    {
        LanguageComboBox.ItemsSource = LocalizationManager.LanguageOptions;
        var current = LocalizationManager.PreferenceCode;
        LanguageOption selected = LocalizationManager.LanguageOptions.FirstOrDefault(option =>
            string.Equals(option.Code, current, StringComparison.OrdinalIgnoreCase))
            ?? LocalizationManager.LanguageOptions[0];
        LanguageComboBox.SelectedItem = selected;
    }

    private void ApplyLanguage_Click(object sender, RoutedEventArgs e)
    {
        if (LanguageComboBox.SelectedItem is not LanguageOption option)
        {
            return;
        }

        // The picked code is normalized before the comparison, so a choice that maps to the
        // current preference only shows a status message and never restarts the app.
        var nextPreference = LocalizationManager.NormalizePreference(option.Code);
        if (string.Equals(nextPreference, LocalizationManager.PreferenceCode, StringComparison.OrdinalIgnoreCase))
        {
            LanguageStatusText.Text = L("LanguageAppliedSame");
            return;
        }

        var result = MessageBox.Show(
            this,
            L("Language_RestartRequired"),
            L("Language_RestartTitle"),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);

        if (result != MessageBoxResult.OK)
        {
            return;
        }

        // Saving must come before the restart so the new process starts with the chosen language.
        _saveLanguagePreference(nextPreference);
        LocalizationManager.RestartApplication();
    }

    /// <summary>
    /// Switches between the signed-in panel and the signed-out tabs and rewrites the status
    /// summary. The explanation of the refresh button is hidden for Pro accounts. The signed-out
    /// branch clears any earlier refresh result and updates the default button, because the tabs
    /// have just become visible.
    /// </summary>
    private void RefreshUi()
    {
        if (_accountService.IsSignedIn)
        {
            SignedInPanel.Visibility = Visibility.Visible;
            SignedOutTabs.Visibility = Visibility.Collapsed;
            SignedInEmailText.Text = LocalizationManager.Format(
                "SignedInAs",
                _accountService.Email);
            SignedInPlanText.Text = _accountService.IsPro
                ? L("ProAccessBenefits")
                : L("FreeUpgradeHint");

            if (RefreshPlanExplanationText != null)
            {
                RefreshPlanExplanationText.Visibility =
                    _accountService.IsPro ? Visibility.Collapsed : Visibility.Visible;
            }

            if (_accountService.IsPro)
            {
                SetStatusSummaryProAccess();
            }
            else
            {
                SetStatusSummaryFreePlan();
            }
        }
        else
        {
            SignedInPanel.Visibility = Visibility.Collapsed;
            SignedOutTabs.Visibility = Visibility.Visible;

            if (RefreshPlanStatusText != null)
            {
                RefreshPlanStatusText.Text = string.Empty;
            }

            StatusSummaryText.Text = L("SignInToRestorePro");
            UpdateDefaultButton();
        }
    }

    /// <summary>
    /// Builds the summary from three inlines so that only the middle word is bold. Clearing first
    /// matters because other paths assign Text directly and a repeated call would otherwise append.
    /// </summary>
    private void SetStatusSummaryProAccess()
    {
        StatusSummaryText.Inlines.Clear();
        StatusSummaryText.Inlines.Add(new System.Windows.Documents.Run(L("StatusProAccessPrefix")));
        StatusSummaryText.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(L("ProWord"))));
        StatusSummaryText.Inlines.Add(new System.Windows.Documents.Run(L("StatusProAccessSuffix")));
    }

    private void SetStatusSummaryFreePlan()
    {
        StatusSummaryText.Inlines.Clear();
        StatusSummaryText.Inlines.Add(new System.Windows.Documents.Run(L("StatusFreePlanPrefix")));
        StatusSummaryText.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(L("FreeWord"))));
        StatusSummaryText.Inlines.Add(new System.Windows.Documents.Run(L("StatusFreePlanSuffix")));
    }

    /// <summary>
    /// wasPro is taken before the refresh so the result can say whether Pro is new. For example,
    /// false before and true after shows PlanRefreshedNowPro, while true both times shows
    /// PlanRefreshedStillPro.
    /// </summary>
    private async void RefreshPlan_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Clears the previous result and resets its colour, so an old red error does not tint the
        // next message.
        RefreshPlanStatusText.Text = string.Empty;
        RefreshPlanStatusText.Foreground = Brushes.Black;

        var wasPro = _accountService.IsPro;
        _busy = true;
        SetBusy(true);
        try
        {
            await _accountService.RefreshEntitlementAsync();
            // A refresh that leaves the user signed out is reported as an expired session.
            // RefreshUi runs first to show the sign-in tabs, and only then is its summary text
            // replaced.
            if (!_accountService.IsSignedIn)
            {
                RefreshUi();
                StatusSummaryText.Text = L("SessionExpired");
                return;
            }

            RefreshUi();

            if (_accountService.IsPro)
            {
                // Dark green marks a Pro result, grey a free result, and red, in the catch below,
                // an error.
                RefreshPlanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x20, 0x60, 0x20));
                RefreshPlanStatusText.Text = wasPro
                    ? L("PlanRefreshedStillPro")
                    : L("PlanRefreshedNowPro");
            }
            else
            {
                RefreshPlanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
                RefreshPlanStatusText.Text = L("PlanRefreshedStillFree");
            }
        }
        catch (Exception ex)
        {
            RefreshPlanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xc0, 0x00, 0x00));
            RefreshPlanStatusText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    /// <summary>
    /// SelectionChanged can fire while the window is still loading; the IsLoaded check skips the
    /// clearing until then. Afterwards, errors on all three tabs are cleared so stale messages do
    /// not reappear when the user returns to a tab.
    /// </summary>
    private void SignedOutTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        SignInErrorText.Text = string.Empty;
        RegisterErrorText.Text = string.Empty;
        ResetErrorText.Text = string.Empty;
        UpdateDefaultButton();
    }

    /// <summary>
    /// Returns early if any of these controls has not been assigned yet. At most one of the three
    /// buttons is default, and none is while the tabs are hidden, so Enter in the signed-in panel
    /// never triggers an authentication button.
    /// </summary>
    private void UpdateDefaultButton()
    {
        if (SignInButton == null || RegisterButton == null || ResetPasswordButton == null || SignedOutTabs == null)
        {
            return;
        }

        var selected = SignedOutTabs.SelectedItem;
        var tabsVisible = SignedOutTabs.IsVisible;

        SignInButton.IsDefault = tabsVisible && selected == SignInTab;
        RegisterButton.IsDefault = tabsVisible && selected == RegisterTab;
        ResetPasswordButton.IsDefault = tabsVisible && selected == ResetPasswordTab;
    }

    private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e)
    {
        // The sign-in email is copied only when it is non-blank, so an address already typed on
        // the reset tab is not wiped.
        var signInEmail = SignInEmailTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(signInEmail))
        {
            ResetEmailTextBox.Text = signInEmail;
        }

        ResetErrorText.Text = string.Empty;
        ResetInfoText.Text = string.Empty;
        // Changing the tab also raises SignedOutTabs_SelectionChanged, which moves the default
        // button to the reset button.
        SignedOutTabs.SelectedItem = ResetPasswordTab;
        ResetEmailTextBox.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // No confirm box is passed, so RunAuthAsync skips the match check. The lambda reads the
        // fields again when RunAuthAsync invokes it, which happens after validation.
        await RunAuthAsync(
            SignInErrorText,
            SignInEmailTextBox,
            SignInPasswordBox,
            null,
            () => LoginWithDeviceTransferPromptAsync(SignInEmailTextBox.Text.Trim(), SignInPasswordBox.Password));
    }

    /// <summary>
    /// Only DeviceActivationRequiredException is handled here; any other failure goes to
    /// RunAuthAsync and is shown as the error text. Returning normally makes RunAuthAsync treat the
    /// sign-in as successful, so each way of declining must throw.
    /// </summary>
    private async Task LoginWithDeviceTransferPromptAsync(string email, string password)
    {
        try
        {
            await _accountService.LoginAsync(email, password);
        }
        catch (DeviceActivationRequiredException activationEx)
        {
            var askTransfer = MessageBox.Show(
                this,
                L("DeviceTransferBody"),
                L("DeviceTransferTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;

            if (!askTransfer)
            {
                // Wraps the original message so RunAuthAsync shows it, and keeps the original
                // exception as the inner exception.
                throw new InvalidOperationException(activationEx.Message, activationEx);
            }

            var request = await _accountService.RequestDeviceTransferCodeAsync(email, password);
            // The dialog receives a callback that confirms the entered code using the same email
            // and password that were captured for this attempt.
            var codeWindow = new DeviceTransferWindow(request.Message, request.TransferCode, code =>
                _accountService.ConfirmDeviceTransferAsync(email, password, code))
            {
                Owner = this
            };

            var confirmed = codeWindow.ShowDialog() == true;
            if (!confirmed)
            {
                throw new InvalidOperationException(L("DeviceTransferCancelled"));
            }
        }
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // Passing the confirm box makes RunAuthAsync check that both password entries match.
        await RunAuthAsync(
            RegisterErrorText,
            RegisterEmailTextBox,
            RegisterPasswordBox,
            RegisterConfirmPasswordBox,
            () => _accountService.RegisterAsync(RegisterEmailTextBox.Text.Trim(), RegisterPasswordBox.Password));
    }

    /// <summary>
    /// Only the email is validated here. The message returned by the service is shown as
    /// information, and focus moves to the code box for the next step.
    /// </summary>
    private async void SendResetCode_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        ResetErrorText.Text = string.Empty;
        ResetInfoText.Text = string.Empty;

        var email = ResetEmailTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            ResetErrorText.Text = L("EnterEmail");
            ResetEmailTextBox.Focus();
            return;
        }

        if (!IsValidEmail(email))
        {
            ResetErrorText.Text = L("EnterValidEmail");
            ResetEmailTextBox.Focus();
            return;
        }

        _busy = true;
        SetBusy(true);
        try
        {
            var message = await _accountService.RequestPasswordResetAsync(email);
            ResetInfoText.Text = message;
            ResetCodeTextBox.Focus();
        }
        catch (Exception ex)
        {
            ResetErrorText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    /// <summary>
    /// Does its own validation instead of using RunAuthAsync, because it also needs the reset code
    /// and ends differently. The checks run in order: email, code, minimum length, maximum length,
    /// then the match. An empty password is caught by the minimum-length check.
    /// </summary>
    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        ResetErrorText.Text = string.Empty;
        ResetInfoText.Text = string.Empty;

        var email = ResetEmailTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            ResetErrorText.Text = L("EnterEmail");
            ResetEmailTextBox.Focus();
            return;
        }

        if (!IsValidEmail(email))
        {
            ResetErrorText.Text = L("EnterValidEmail");
            ResetEmailTextBox.Focus();
            return;
        }

        var code = ResetCodeTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ResetErrorText.Text = L("EnterResetCode");
            ResetCodeTextBox.Focus();
            return;
        }

        var newPassword = ResetPasswordBox.Password;
        if (newPassword.Length < MinPasswordLength)
        {
            ResetErrorText.Text = LocalizationManager.Format("PasswordMinLength", MinPasswordLength);
            ResetPasswordBox.Focus();
            return;
        }

        if (newPassword.Length > MaxPasswordLength)
        {
            ResetErrorText.Text = LocalizationManager.Format("PasswordMaxLength", MaxPasswordLength);
            ResetPasswordBox.Focus();
            return;
        }

        // Ordinal comparison requires an exact, case-sensitive, character-by-character match.
        if (!string.Equals(newPassword, ResetConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ResetErrorText.Text = L("PasswordsDoNotMatch");
            ResetConfirmPasswordBox.Focus();
            return;
        }

        _busy = true;
        SetBusy(true);
        try
        {
            // A successful reset does not sign the user in. It clears the secrets, copies the
            // email to the sign-in tab, switches to that tab and puts focus on the password field.
            await _accountService.ResetPasswordAsync(email, code, newPassword);
            ClearPasswordFields();
            ResetCodeTextBox.Clear();
            SignInEmailTextBox.Text = email;
            SignedOutTabs.SelectedItem = SignInTab;
            SignInErrorText.Text = string.Empty;
            StatusSummaryText.Text = L("PasswordUpdated");
            SignInPasswordBox.Focus();
        }
        catch (Exception ex)
        {
            ResetErrorText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    /// <summary>
    /// On failure RefreshUi is skipped, so the signed-in panel stays visible and the error appears
    /// in its refresh-status line.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        SetBusy(true);
        try
        {
            await _accountService.LogoutAsync();
            ClearPasswordFields();
            RefreshUi();
        }
        catch (Exception ex)
        {
            RefreshPlanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xc0, 0x00, 0x00));
            RefreshPlanStatusText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (DeleteAccountErrorText != null)
        {
            DeleteAccountErrorText.Text = string.Empty;
        }

        // Only emptiness is checked here; the length rules used by sign-in and registration do not
        // apply to this password.
        var password = DeleteAccountPasswordBox?.Password ?? string.Empty;
        if (password.Length == 0)
        {
            if (DeleteAccountErrorText != null)
            {
                DeleteAccountErrorText.Text = L("EnterPassword");
            }

            DeleteAccountPasswordBox?.Focus();
            return;
        }

        // No is passed as the default result, so the destructive choice is not the preselected
        // answer.
        if (MessageBox.Show(
            this,
            L("DeleteAccountConfirmBody"),
            L("DeleteAccountConfirmTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        _busy = true;
        SetBusy(true);
        try
        {
            await _accountService.DeleteAccountAsync(password);
            ClearPasswordFields();
            RefreshUi();
            // Set after RefreshUi so this message replaces the summary that RefreshUi wrote.
            StatusSummaryText.Text = L("AccountDeleted");
        }
        catch (Exception ex)
        {
            if (DeleteAccountErrorText != null)
            {
                DeleteAccountErrorText.Text = ex.Message;
            }
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    /// <summary>
    /// Shared path for sign-in and registration. The checks run in order, and the first one to fail
    /// shows its message and focuses its field; for example, a 7-character password shows
    /// PasswordMinLength formatted with 8. The action runs only after every check passes.
    /// </summary>
    private async Task RunAuthAsync(
        TextBlock errorText,
        TextBox emailTextBox,
        PasswordBox passwordBox,
        PasswordBox? confirmPasswordBox,
        Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        errorText.Text = string.Empty;

        var email = emailTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            errorText.Text = L("EnterEmail");
            emailTextBox.Focus();
            return;
        }

        if (!IsValidEmail(email))
        {
            errorText.Text = L("EnterValidEmail");
            emailTextBox.Focus();
            return;
        }

        var password = passwordBox.Password;
        if (password.Length == 0)
        {
            errorText.Text = L("EnterPassword");
            passwordBox.Focus();
            return;
        }

        if (password.Length < MinPasswordLength)
        {
            errorText.Text = LocalizationManager.Format("PasswordMinLength", MinPasswordLength);
            passwordBox.Focus();
            return;
        }

        if (password.Length > MaxPasswordLength)
        {
            errorText.Text = LocalizationManager.Format("PasswordMaxLength", MaxPasswordLength);
            passwordBox.Focus();
            return;
        }

        if (confirmPasswordBox != null)
        {
            if (confirmPasswordBox.Password.Length == 0)
            {
                errorText.Text = L("ConfirmYourPassword");
                confirmPasswordBox.Focus();
                return;
            }

            if (!string.Equals(password, confirmPasswordBox.Password, StringComparison.Ordinal))
            {
                errorText.Text = L("PasswordsDoNotMatch");
                confirmPasswordBox.Focus();
                return;
            }
        }

        _busy = true;
        SetBusy(true);
        try
        {
            await action();
            ClearPasswordFields();
            RefreshUi();

            // A free account keeps the window open on the signed-in panel, while a Pro account
            // closes it with a true result. Setting DialogResult requires the window to have been
            // opened with ShowDialog.
            if (_accountService.IsPro)
            {
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            errorText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
            _busy = false;
        }
    }

    private static bool IsValidEmail(string email)
    {
        if (email.Length > MaxEmailLength || email.Contains(' ', StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var address = new MailAddress(email);
            return string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Clears every password box on every tab, not just the one that was used, so no password text
    /// stays in the window after an account change.
    /// </summary>
    private void ClearPasswordFields()
    {
        SignInPasswordBox.Clear();
        RegisterPasswordBox.Clear();
        RegisterConfirmPasswordBox.Clear();
        ResetPasswordBox.Clear();
        ResetConfirmPasswordBox.Clear();
        DeleteAccountPasswordBox?.Clear();
        if (DeleteAccountErrorText != null)
        {
            DeleteAccountErrorText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Disables every input and the tab control so the user cannot switch tabs or start another
    /// action mid-operation. The Close button is not touched and stays enabled.
    /// </summary>
    private void SetBusy(bool busy)
    {
        SignInButton.IsEnabled = !busy;
        RegisterButton.IsEnabled = !busy;
        ForgotPasswordLinkButton.IsEnabled = !busy;
        SendResetCodeButton.IsEnabled = !busy;
        ResetPasswordButton.IsEnabled = !busy;
        SignInEmailTextBox.IsEnabled = !busy;
        SignInPasswordBox.IsEnabled = !busy;
        RegisterEmailTextBox.IsEnabled = !busy;
        RegisterPasswordBox.IsEnabled = !busy;
        RegisterConfirmPasswordBox.IsEnabled = !busy;
        ResetEmailTextBox.IsEnabled = !busy;
        ResetCodeTextBox.IsEnabled = !busy;
        ResetPasswordBox.IsEnabled = !busy;
        ResetConfirmPasswordBox.IsEnabled = !busy;
        SignedOutTabs.IsEnabled = !busy;
        LanguageComboBox.IsEnabled = !busy;
        ApplyLanguageButton.IsEnabled = !busy;
        CheckForUpdatesButton.IsEnabled = !busy;

        if (RefreshPlanButton != null)
        {
            RefreshPlanButton.IsEnabled = !busy;
        }

        if (SignOutButton != null)
        {
            SignOutButton.IsEnabled = !busy;
        }

        if (DeleteAccountButton != null)
        {
            DeleteAccountButton.IsEnabled = !busy;
        }

        if (DeleteAccountPasswordBox != null)
        {
            DeleteAccountPasswordBox.IsEnabled = !busy;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Like the Pro path in RunAuthAsync, setting DialogResult depends on the window having
        // been shown with ShowDialog.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Shorthand used throughout the window for looking up a localized string by key.
    /// </summary>
    private static string L(string key)
    {
        return LocalizationManager.Get(key);
    }
}
