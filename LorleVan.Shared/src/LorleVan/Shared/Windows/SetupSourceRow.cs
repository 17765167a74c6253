/*
 * Wraps one scanned coordination source as a bindable row with a selection checkbox and a
 * property-mapping status. Display values come from the source descriptor, with an em dash when a
 * value is missing. The status reads "Checking…" until SetMappingState stores the mapping result
 * and raises the change for MappingStatus.
 */
using LorleVan.Shared.Config;
using LorleVan.Shared.Config.ModelProperties;
using LorleVan.Shared.Config.Project;
using LorleVan.Shared.Config.Users;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using IxlaZo.Shared.Models;
using NLog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace LorleVan.Shared.Windows
{
    internal sealed class SetupSourceRow : INotifyPropertyChanged
    {
        private bool _isSelected = true;
        private string _mappingStatus = "Checking\u2026";

        public SetupSourceRow(CoordinationScanSource source)
        {
            Source = source;
        }

        public CoordinationScanSource Source { get; }

        public PropertyMappingConfig PropertyMapping { get; private set; }

        public string PropertyMappingModel { get; private set; }

        public bool MappingReady { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Raises only on a real change, so rebinding the same value causes no extra
                // notifications.
                if (_isSelected == value) return;
                _isSelected = value;
                Raise();
            }
        }

        public string SourceId => Source.Descriptor.SourceId;

        public string DisplayName => Source.Descriptor.DisplayName;

        public string RelativePath => Source.Descriptor.RelativePath ?? "\u2014";

        public string ObservedFileLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Source.Descriptor.RelativePath))
                    return Source.Descriptor.RelativePath;
                return "Referenced by the federated model";
            }
        }

        /// <summary>
        /// Takes at most the first 10 characters, so a 6-character fingerprint is shown whole
        /// instead of throwing.
        /// </summary>
        public string ShortFingerprint => !string.IsNullOrWhiteSpace(Source.Descriptor.Fingerprint)
            ? Source.Descriptor.Fingerprint.Substring(0, Math.Min(10, Source.Descriptor.Fingerprint.Length))
            : "\u2014";

        public string MappingStatus => _mappingStatus;

        /// <summary>
        /// Only MappingStatus is announced; PropertyMapping, PropertyMappingModel and MappingReady
        /// change without a notification of their own.
        /// </summary>
        public void SetMappingState(string modelFile, PropertyMappingConfig mapping, bool ready)
        {
            PropertyMappingModel = modelFile;
            PropertyMapping = mapping;
            MappingReady = ready;
            _mappingStatus = ready ? "Ready" : "Needs setup";
            Raise(nameof(MappingStatus));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
