/*
 * Gives screen models a base that raises PropertyChanged only when a property setter stores a
 * value that differs from the current one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Sytaro.ConfigurationManager.ViewModels
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // The static Equals copes with null on either side. An unchanged value returns false
            // and raises no event.
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
