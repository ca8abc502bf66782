/*
 * Dialog that asks for a name prefix and a digit width, shows a live preview of the first two
 * generated names, and closes with DialogResult true only when the prefix is not blank. The caller
 * can read Prefix and NumberOfDigits afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class AutoNameDialog : Window
    {
        public string Prefix => TxtPrefix.Text;
        /// <summary>
        /// Combo index 0 means 2 digits, index 1 means 3, and so on; with no selection (index -1)
        /// this yields 1.
        /// </summary>
        public int NumberOfDigits => CmbDigits.SelectedIndex + 2;

        public AutoNameDialog(int entityCount)
        {
            InitializeComponent();
            TxtInfo.Text = $"This will assign unique component names to {entityCount} selected entities.";

            // Update the preview as the user types
            TxtPrefix.TextChanged += UpdatePreview;
            CmbDigits.SelectionChanged += UpdatePreview;

            // Initial preview
            UpdatePreview(null, null);
        }

        private void UpdatePreview(object sender, object e)
        {
            if (TxtPreview == null || CmbDigits == null) return;

            string currentPrefix = TxtPrefix?.Text ?? "";
            // +2 because items are index 0 = 2 digits, index 1 = 3, etc.
            int digits = CmbDigits.SelectedIndex + 2;
            // A run of zeros pads each number, so 3 digits gives the format "000" and prefix "PN"
            // previews as "PN001, PN002, ...".
            string format = new string('0', digits);

            // Show a preview of the first two names
            string name1 = currentPrefix + 1.ToString(format);
            string name2 = currentPrefix + 2.ToString(format);
            TxtPreview.Text = $"{name1}, {name2}, ...";
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only prefix keeps the dialog open after the warning.
            if (string.IsNullOrWhiteSpace(TxtPrefix.Text))
            {
                MessageBox.Show("Please enter a prefix.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
