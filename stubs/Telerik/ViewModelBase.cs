// Stand-in for Telerik's MVVM view-model base (ViewModelBase) that the chat view model derives from.
using System.ComponentModel;

namespace Telerik.Windows.Controls
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);
    }
}
