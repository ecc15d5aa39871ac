/*
 * Provides a base for groups of named properties whose values are stored in an
 * IPropertyPersistenceProvider instead of in fields. Subclass property accessors call GetProperty
 * and SetProperty, and the caller's member name becomes the storage key. SetProperty reads the
 * stored value and compares it with the new one. Only when they differ does it raise
 * PropertyChanging with both values, write to the provider, log the change and raise
 * PropertyChanged.
 */
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PropertyProviders
{
    public abstract class PropertyGroup : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// PropertyChanging handlers can cast their event args to this type to read the incoming
        /// value and the value being replaced.
        /// </summary>
        public class PropertyChangingEventExArgs : PropertyChangingEventArgs
        {
            public PropertyChangingEventExArgs(string PropertyName, object NewValue, object PreviousValue) : base(PropertyName)
            {
                this.NewValue = NewValue;
                this.PreviousValue = PreviousValue;
            }

            public object NewValue
            {
                get;
                private set;
            }

            public object PreviousValue
            {
                get;
                private set;
            }
        }

        public abstract void Reset();

        private IPropertyPersistenceProvider PersistentProvider;

        protected PropertyGroup(IPropertyPersistenceProvider PersistenceProvider)
        {
            PersistentProvider = PersistenceProvider;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event PropertyChangingEventHandler PropertyChanging;

        protected T GetProperty<T>([CallerMemberName] string PropertyName = null)
        {
            return PersistentProvider.GetValue<T>(PropertyName);
        }

        /// <summary>
        /// Returns true only when the value differed and was written. PropertyChanging fires before
        /// the write, so handlers still read the old stored value; PropertyChanged fires after it.
        /// </summary>
        protected bool SetProperty<T>(T Value, [CallerMemberName] string PropertyName = null)
        {
            T Setting = PersistentProvider.GetValue<T>(PropertyName);
            // Lists are compared by content, not by reference. Any other value, including a null
            // stored or new value, goes through object.Equals.
            bool Changed = Setting is IList && Value is IList ? !AreListsEquivalent(Setting as IList, Value as IList) : !object.Equals(Setting, Value);
            if (Changed)
            {
                OnPropertyChanging(PropertyName, Value, Setting);
                PersistentProvider.SetValue<T>(PropertyName, Value);
                Log.Debug("Property changed: {Property} = {Value}", PropertyName, Value);
                OnPropertyChanged(PropertyName);
            }
            return Changed;
        }

        protected void OnPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        protected void OnPropertyChanging<T>(string PropertyName, T NewValue, T PreviousValue)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventExArgs(PropertyName, NewValue, PreviousValue));
        }

        /// <summary>
        /// Ignores order and repeats once the counts match: [1,1,2] and [1,2,2] both have count 3
        /// and leave nothing after Except either way, so they count as equivalent.
        /// </summary>
        public static bool AreListsEquivalent(IList First, IList Second)
        {
            if (First.Count != Second.Count)
            {
                return false;
            }
            var FirstList = First.Cast<object>();
            var SecondList = Second.Cast<object>();
            var FirstOnly = FirstList.Except(SecondList);
            var SecondOnly = SecondList.Except(FirstList);
            return !(FirstOnly.Any() || SecondOnly.Any());
        }

        /// <summary>
        /// The Log used in SetProperty binds to this field, which tags entries with the
        /// PropertyGroup context.
        /// </summary>
        private static ILogger Log = Serilog.Log.ForContext<PropertyGroup>();
    }
}
