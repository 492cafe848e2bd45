using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using WelviTix.Models;

namespace WelviTix.ViewModels
{
    /// <summary>
    /// Base of the view models: holds the application model and raises property changes.
    /// </summary>
    public class ViewModelBase_t : INotifyPropertyChanged
    {
        protected MainModel_t appModel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores a changed value and notifies; an equal value changes nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref field, value, null, propertyName);
        }

        /// <summary>
        /// As above, calling onChanged with the property name once the new value is stored.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, Action<string> onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            onChanged?.Invoke(propertyName);
            NotifyPropertyChanged(propertyName);
            return true;
        }

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
