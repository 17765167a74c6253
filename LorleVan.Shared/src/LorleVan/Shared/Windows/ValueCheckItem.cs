/*
 * A bindable entry for one property value with its source name and source IDs, plus a checkbox
 * state that starts selected.
 */
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace LorleVan.Shared.Windows
{
    public sealed class ValueCheckItem : INotifyPropertyChanged
    {
        public string Value { get; set; }

        public string SourceName { get; set; }

        public IReadOnlyList<string> SourceIds { get; set; }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get { return _isSelected; }
            // Raises PropertyChanged on every assignment, even when the value has not changed.
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
