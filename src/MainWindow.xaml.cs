using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class MainWindow : Window
{
    /// <summary>
    /// What the Pro plan allows, quoted in the free plan's limit messages.
    /// </summary>
    private const int ProMaxSymbols = 30;
    private const int ProMinManualRefreshMinutes = 1;

    private readonly AccountService _accountService = new();
    private readonly MarketDataCache _cache = new(AppDataPaths.MarketDataPath);
    private readonly MarketDataService _marketData;
    private readonly AlertEvaluator _alertEvaluator = new();
    private readonly AppConfig _config;
    private DateTimeOffset? _lastManualRefresh;

    public MainWindow()
    {
        InitializeComponent();
        LocalizationManager.ApplyFlowDirection(this);
        _marketData = new MarketDataService(_cache, new ChartClient());
        _config = LoadConfig();
        foreach (var item in _config.Symbols)
        {
            item.PropertyChanged += Symbol_PropertyChanged;
        }

        ApplyLocalizedUi();
        AddColumns();
        SymbolsGrid.ItemsSource = _config.Symbols;
        UpdateTitle();
    }

    private void ApplyLocalizedUi()
    {
        SymbolTextBox.ToolTip = L("EnterExactSymbol");
        AddSymbolButton.Content = L("AddSymbol");
        RemoveSymbolButton.Content = L("RemoveSelectedSymbol");
        RefreshButton.Content = L("RefreshData");
        CategoryTextBox.ToolTip = L("Category");
        AddCategoryButton.Content = L("AddCategory");
        UpdateCategoryButton.Content = L("UpdateSelectedCategory");
        CustomPeriodButton.Content = L("CustomDatePeriod");
        AlertsButton.Content = L("AlertsManagement");
        AccountButton.Content = L("AccountTitle");
        if (string.IsNullOrEmpty(StatusText.Text))
        {
            StatusText.Text = L("Ready");
        }
    }

    /// <summary>
    /// One column per saved period, between the symbol's own columns and its next earnings date.
    /// </summary>
    private void AddColumns()
    {
        SymbolsGrid.Columns.Add(TextColumn(L("ColumnSymbol"), nameof(SymbolItem.Symbol)));
        SymbolsGrid.Columns.Add(TextColumn(L("ColumnName"), nameof(SymbolItem.DisplayName)));
        SymbolsGrid.Columns.Add(TextColumn(L("ColumnCategory"), nameof(SymbolItem.Category)));
        SymbolsGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = L("PortfolioOnly"),
            Binding = new Binding(nameof(SymbolItem.IsPortfolio)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        foreach (var period in _config.Periods)
        {
            SymbolsGrid.Columns.Add(TextColumn(
                LocalizationManager.Format("PeriodPercentHeader", period), $"Percentages[{period}]", "0.00"));
        }

        SymbolsGrid.Columns.Add(TextColumn(L("ColumnNextEarnings"), nameof(SymbolItem.NextEarnings), "yyyy-MM-dd HH:mm"));
    }

    private static DataGridTextColumn TextColumn(string header, string path, string? format = null) => new()
    {
        Header = header,
        Binding = new Binding(path) { StringFormat = format },
        IsReadOnly = true
    };

    private void UpdateTitle() => Title = L(_accountService.IsPro ? "AppTitlePro" : "AppTitle");

    private AppConfig LoadConfig()
    {
        try
        {
            return AppConfig.Load(AppDataPaths.ConfigPath);
        }
        catch (Exception ex)
        {
            StatusText.Text = L("CouldNotLoadConfig");
            MessageBox.Show(
                LocalizationManager.Format("CouldNotLoadConfigBody", ex.Message),
                L("ConfigurationErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return new AppConfig();
        }
    }

    private void SaveConfig()
    {
        try
        {
            _config.Save(AppDataPaths.ConfigPath);
        }
        catch (Exception ex)
        {
            StatusText.Text = L("CouldNotSaveConfig");
            MessageBox.Show(
                this,
                LocalizationManager.Format("CouldNotSaveConfigBody", ex.Message),
                L("ConfigurationErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Symbol_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The portfolio mark is edited in the grid, so it is saved as soon as it changes.
        if (e.PropertyName == nameof(SymbolItem.IsPortfolio))
        {
            SaveConfig();
        }
    }

    private async void AddSymbol_Click(object sender, RoutedEventArgs e)
    {
        var symbol = SymbolTextBox.Text.Trim().ToUpperInvariant();
        if (symbol.Length == 0)
        {
            StatusText.Text = L("EnterExactSymbol");
            return;
        }

        if (_config.Symbols.Any(item => string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = LocalizationManager.Format("SymbolAlreadyExists", symbol);
            return;
        }

        if (_accountService.Entitlement.Features.MaxSymbols is { } maxSymbols && _config.Symbols.Count >= maxSymbols)
        {
            MessageBox.Show(
                this,
                _accountService.IsPro
                    ? LocalizationManager.Format("ProSymbolLimit", maxSymbols)
                    : LocalizationManager.Format("FreeSymbolLimit", maxSymbols, ProMaxSymbols),
                L("SymbolLimitTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SetBusy(true);
        try
        {
            // The symbol is added only once the chart source has answered for it.
            var item = new SymbolItem
            {
                Symbol = symbol,
                DisplayName = symbol,
                Percentages = await _marketData.RefreshAsync(symbol, _config.Periods)
            };
            item.PropertyChanged += Symbol_PropertyChanged;
            _config.Symbols.Add(item);
            SaveConfig();
            SymbolTextBox.Clear();
            StatusText.Text = LocalizationManager.Format("UpdatedSymbolAt", symbol, DateTime.Now);
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalizationManager.Format("FailedToFetchSymbol", symbol, ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void RemoveSymbol_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSymbol() is not { } item)
        {
            return;
        }

        item.PropertyChanged -= Symbol_PropertyChanged;
        _config.Symbols.Remove(item);
        SaveConfig();
        try
        {
            _cache.DeleteSymbol(item.Symbol);
            StatusText.Text = LocalizationManager.Format(
                _cache.CompactIfNeeded() ? "RemovedSymbolCompacted" : "RemovedSymbolCached",
                item.Symbol);
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalizationManager.Format("RemovedSymbolCacheFailed", item.Symbol);
            MessageBox.Show(
                this,
                LocalizationManager.Format("CacheCleanupErrorBody", ex.Message),
                L("CacheCleanupErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_config.Symbols.Count == 0)
        {
            StatusText.Text = L("NoSymbolsToRefresh");
            return;
        }

        var minutes = _accountService.Entitlement.Features.MinManualRefreshMinutes;
        var wait = _lastManualRefresh + TimeSpan.FromMinutes(minutes) - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero)
        {
            var remaining = wait.Value.ToString(@"m\:ss");
            MessageBox.Show(
                this,
                _accountService.IsPro
                    ? LocalizationManager.Format("ProRefreshLimit", minutes, remaining)
                    : LocalizationManager.Format("FreeRefreshLimit", minutes, ProMinManualRefreshMinutes, remaining),
                L("RefreshLimitTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        _lastManualRefresh = DateTimeOffset.UtcNow;
        SetBusy(true);
        StatusText.Text = L("Refreshing");
        int total = _config.Symbols.Count * _config.Periods.Count, updated = 0, unavailable = 0, failed = 0;
        try
        {
            foreach (var item in _config.Symbols.ToList())
            {
                try
                {
                    item.Percentages = await _marketData.RefreshAsync(item.Symbol, _config.Periods);
                    updated += item.Percentages.Values.Count(value => value is not null);
                    unavailable += item.Percentages.Values.Count(value => value is null);
                }
                catch
                {
                    failed += _config.Periods.Count;
                }
            }

            var earningsError = await RefreshEarningsAsync();
            var status = updated == total
                ? LocalizationManager.Format("UpdatedValuesAt", updated, DateTime.Now)
                : LocalizationManager.Format("UpdatedPartial", updated, total, unavailable, failed);
            StatusText.Text = earningsError is null ? status : $"{status} {earningsError}";
            ShowTriggeredAlerts();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns the text to add to the status line when the dates could not be updated.
    /// </summary>
    private async Task<string?> RefreshEarningsAsync()
    {
        try
        {
            var dates = await EarningsCalendarClient.GetNextEarningsAsync(_config.Symbols.Select(item => item.Symbol));
            foreach (var item in _config.Symbols)
            {
                item.NextEarnings = dates.TryGetValue(item.Symbol, out var date) ? date : null;
            }

            return null;
        }
        catch (FormatException ex)
        {
            return ex.Message;
        }
        catch
        {
            return L("EarningsRefreshFailedStatus");
        }
    }

    private void ShowTriggeredAlerts()
    {
        var lines = _alertEvaluator.Evaluate(_config.Alerts, _config.Symbols, DateTimeOffset.UtcNow);
        if (lines.Count > 0)
        {
            MessageBox.Show(
                this,
                string.Join(Environment.NewLine, lines),
                L("TriggeredAlertsTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        var name = CategoryTextBox.Text.Trim();
        if (name.Length == 0)
        {
            return;
        }

        if (_config.Categories.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            StatusText.Text = LocalizationManager.Format("CategoryAlreadyExists", name);
            return;
        }

        _config.Categories.Add(name);
        SaveConfig();
        CategoryTextBox.Clear();
    }

    private void UpdateCategory_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSymbol() is not { } item)
        {
            return;
        }

        var dialog = new CategorySelectionWindow(_config.Categories.Select(name => new CategoryChoice(name)), item.Category)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true && dialog.SelectedCategory is { } category)
        {
            item.Category = category;
            SaveConfig();
        }
    }

    private void CustomPeriod_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSymbol() is not { } item)
        {
            return;
        }

        // The cache keeps 730 days, so the window allows start dates up to two years back.
        new CustomPeriodWindow(
            item.DisplayName,
            2,
            (start, end) => Task.Run(() => PerformanceCalculator.CalculateCustom(_cache.Load(item.Symbol), start, end)))
        {
            Owner = this
        }.ShowDialog();
    }

    private void Alerts_Click(object sender, RoutedEventArgs e)
    {
        new AlertsWindow(
            _config.Symbols,
            _config.Periods,
            _config.Alerts,
            () => _accountService.Entitlement.Features.Alarms,
            OfferPro)
        {
            Owner = this
        }.ShowDialog();
        SaveConfig();
    }

    /// <summary>
    /// Yes opens the Account window; the answer is whether alarms are allowed once it closes.
    /// </summary>
    private bool OfferPro(string offer)
    {
        if (MessageBox.Show(
                this,
                LocalizationManager.Format("BecomeProBody", offer),
                L("BecomeProTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            OpenAccountWindow();
        }

        return _accountService.Entitlement.Features.Alarms;
    }

    private void Account_Click(object sender, RoutedEventArgs e) => OpenAccountWindow();

    private void OpenAccountWindow()
    {
        new AccountWindow(_accountService, language =>
        {
            _config.Language = language;
            SaveConfig();
        })
        {
            Owner = this
        }.ShowDialog();
        UpdateTitle();
    }

    private SymbolItem? SelectedSymbol()
    {
        if (SymbolsGrid.SelectedItem is SymbolItem item)
        {
            return item;
        }

        MessageBox.Show(this, L("SelectSymbolCellBody"), L("NoSymbolSelectedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    private void SetBusy(bool busy)
    {
        AddSymbolButton.IsEnabled = !busy;
        RemoveSymbolButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
    }

    private static string L(string key) => LocalizationManager.Get(key);
}
