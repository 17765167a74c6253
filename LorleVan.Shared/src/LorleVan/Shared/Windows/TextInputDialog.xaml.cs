/*
 * A modal prompt that returns the text box contents through Value after OK or Cancel.
 */
using System.Windows;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Small prompt for single-line text input.
    /// </summary>
    public partial class TextInputDialog : Window
    {
        public string Value => InputBox.Text;

        public TextInputDialog(string title, string prompt, string initialValue)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = initialValue ?? string.Empty;
            // Focusing and selecting all on load lets the user overwrite the initial value by
            // simply typing.
            Loaded += (s, e) => { InputBox.Focus(); InputBox.SelectAll(); };
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
