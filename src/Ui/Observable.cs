/*
 * Base for bound view models. Set stores a field and raises PropertyChanged only when the value
 * actually differs. Raise lets subclasses announce properties computed from others.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ProcLens.Ui
{
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Stores the value and raises for the caller; false when nothing changed.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Uses default equality, so for example an equal string counts as unchanged and raises
            // nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name!);
            return true;
        }

        protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
