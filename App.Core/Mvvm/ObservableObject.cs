using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace App.Core.Mvvm
{
    /// <summary>
    /// Base for view models and on-screen models: a setter raises PropertyChanged only when the
    /// value really changes, and says so, so callers can react to a real change alone.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged(string? propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
