using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.ComponentModel;

namespace LorleVan.Shared.Localization
{
    /// <summary>
    /// MarkupExtension for localized strings in XAML
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class Localization : MarkupExtension
    {
        /// <summary>
        /// Key for the localized string resource
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public Localization() { }

        /// <summary>
        /// Constructor with key parameter
        /// </summary>
        /// <param name="key">Key for the localized string resource</param>
        public Localization(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Provides the localized value for the specified key
        /// </summary>
        /// <param name="serviceProvider">Service provider for XAML markup</param>
        /// <returns>Binding object that updates when culture changes</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // A null or empty key yields placeholder text instead of a binding, so it never
            // updates.
            if (string.IsNullOrEmpty(Key))
                return "[Missing Key]";

            // Create a binding to a localized string object that updates when culture changes
            if (serviceProvider == null)
            {
                // Fallback to static value if no service provider
                return LocalizationHelper.GetString(Key);
            }

            // The binding source is a new LocalizedString per use, so each XAML usage gets its own
            // culture-change subscription.
            var binding = new Binding("Value")
            {
                Source = new LocalizedString(Key),
                Mode = BindingMode.OneWay
            };

            // Support both property and attached-property dependency properties
            var provideValueTarget = serviceProvider.GetService(typeof(System.Windows.Markup.IProvideValueTarget)) as System.Windows.Markup.IProvideValueTarget;
            if (provideValueTarget != null)
            {
                // TargetObject can be null (for example in templates), and GetType below would
                // then throw.
                var targetObject = provideValueTarget.TargetObject;
                var targetProperty = provideValueTarget.TargetProperty;

                // If we're being applied to a SharedDp attached property, return the binding object itself.
                if (targetObject.GetType().Name == "SharedDp")
                {
                    return binding;
                }

                // Otherwise, if it's a DependencyProperty, it's safe to provide a BindingExpression
                if (targetProperty is DependencyProperty)
                {
                    // A BindingExpression is only valid on a DependencyProperty target. A plain
                    // CLR property target falls through to the static string and will not update
                    // on culture change.
                    return binding.ProvideValue(serviceProvider);
                }
            }

            // Fallback: static value for unknown targets
            return LocalizationHelper.GetString(Key);
        }
    }

    /// <summary>
    /// Observable object that notifies when culture changes
    /// </summary>
    public class LocalizedString : INotifyPropertyChanged
    {
        private readonly string _key;

        public LocalizedString(string key)
        {
            _key = key;
            // Subscribes to a static event that is never unsubscribed here, so the event keeps
            // every LocalizedString alive for the lifetime of the process.
            LocalizationManager.CultureChanged += OnCultureChanged;
        }

        /// <summary>
        /// Read on every access rather than cached, so a PropertyChanged for Value makes the
        /// binding pick up the string for the current UI culture.
        /// </summary>
        public string Value => LocalizationHelper.GetString(_key);

        private void OnCultureChanged(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Manager for localization culture change notifications
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>
        /// Event raised when the current culture changes
        /// </summary>
        public static event EventHandler CultureChanged;

        /// <summary>
        /// Notifies subscribers that the culture has changed
        /// </summary>
        public static void NotifyCultureChanged()
        {
            // Raise on the UI thread to ensure proper binding updates
            if (Application.Current?.Dispatcher != null)
            {
                // When already on the UI thread, subscribers run synchronously before this method
                // returns. From another thread they run later, and SetCulture logs success before
                // they have run.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    // The sender is always null, so handlers cannot tell who changed the culture.
                    CultureChanged?.Invoke(null, EventArgs.Empty);
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => CultureChanged?.Invoke(null, EventArgs.Empty)));
                }
            }
            else
            {
                // Fallback if no dispatcher available
                CultureChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }
}
