using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Provides property bag functionality.
    /// </summary>
    public class PropertyBag : INotifyPropertyChanged
    {
        /// <summary>
        /// The indexer of this Hashtable-based collection returns null for a missing key. Get and
        /// Set both rely on that.
        /// </summary>
        private readonly PropertyCollection _propertyCollection = new PropertyCollection();
        private readonly object _owner;

        /// <summary>
        /// Represents the method that handles any PropertyChanged events.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Create a new PropertyBag instance.
        /// </summary>
        /// <param name="owner">
        /// The owner of the property bag; this will publish PropertyChanged events on itself.
        /// If left NULL, the publisher will be the property bag.
        /// </param>
        public PropertyBag(object owner)
        {
            // Listeners receive _owner as the sender, so a wrapping object can publish changes as
            // its own.
            _owner = owner ?? this;
        }

        /// <summary>
        /// Sets the specified value in the backup collection.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The new value.</param>
        /// <typeparam name="T">Value data type.</typeparam>
        public void Set<T>(string name, T value)
        {
            Set(name, value, true);
        }

        /// <summary>
        /// Stores value only when it differs from the current one, and raises PropertyChanged only
        /// on a real change. Passing false for emitChangeEvent updates the bag silently.
        /// </summary>
        internal void Set<T>(string name, T value, bool emitChangeEvent)
        {
            object existing = _propertyCollection[name];
            if (!AreEqual(value, existing))
            {
                _propertyCollection[name] = value;
                if (emitChangeEvent)
                {
                    OnPropertyChanged(name);
                }
            }
        }

        private static bool AreEqual(object value, object existing)
        {
            // A missing entry and a null entry are treated alike.
            if (existing == null) return (value == null);
            // A null value differs from any stored value, so setting null clears the entry.
            if (value == null) return false;

            if (existing is IEnumerable<string> es)
            {
                // String collections are compared item by item and in order. A new list with the
                // same items is not a change.
                return es.SequenceEqual((IEnumerable<string>)value);
            }
            return existing.Equals(value);
        }

        /// <summary>
        /// Gets the specified value if it is available.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <returns>The requested value if it exists. Otherwise, the default for the given data type.</returns>
        public T Get<T>(string name)
        {
            object value = _propertyCollection[name];
            // A missing key and a stored null both return default(T). A stored value of another
            // type throws InvalidCastException.
            if (value == null) return default(T);
            return (T) value;
        }

        /// <summary>
        /// Indicates if a property is available in the property bag.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <returns>True, if the property bag contains the named value; otherwise false.</returns>
        public bool ContainsKey(string name)
        {
            return _propertyCollection.ContainsKey(name);
        }

        /// <summary>
        /// Gets the collection of keys in this property bag.
        /// </summary>
        /// <returns>The read-only ICollection of keys contained in the collection.</returns>
        public ICollection Keys => _propertyCollection.Keys;

        /// <summary>
        /// Raises an OnPropertyChanged event.
        /// </summary>
        /// <param name="name">Name of the property that was changed.</param>
        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(_owner, new PropertyChangedEventArgs(name));
        }
    }
}
