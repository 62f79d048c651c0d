/*
 * Shows a localized dialog for choosing one category from a supplied list; callers read
 * SelectedCategory after it closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SymbolTracker.Localization;

namespace SymbolTracker
{
    public partial class CategorySelectionWindow : Window
    {
        public CategorySelectionWindow(IEnumerable<CategoryChoice> categories, string? selectedCategory)
        {
            InitializeComponent();
            LocalizationManager.ApplyFlowDirection(this);

            // Materialized once so the items shown and the preselection search use the same
            // sequence.
            var availableCategories = categories.ToArray();
            CategoryComboBox.ItemsSource = availableCategories;
            // Preselects the case-insensitive name match, so "food" selects "Food"; otherwise the
            // first entry, or nothing when the list is empty.
            CategoryComboBox.SelectedItem =
                availableCategories.FirstOrDefault(choice => string.Equals(choice.Name, selectedCategory, StringComparison.OrdinalIgnoreCase))
                ?? availableCategories.FirstOrDefault();

            Title = LocalizationManager.Get("UpdateCategory");
            TitleText.Text = Title;
            CategoryLabel.Text = LocalizationManager.Get("Category");
            CancelButton.Content = LocalizationManager.Get("Close");
            SaveButton.Content = LocalizationManager.Get("UpdateCategory");
        }

        public string? SelectedCategory => (CategoryComboBox.SelectedItem as CategoryChoice)?.Name;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list nothing is selected, so Save keeps the dialog open.
            if (CategoryComboBox.SelectedItem is not CategoryChoice)
            {
                return;
            }

            // Closes a dialog shown with ShowDialog, which then returns true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
