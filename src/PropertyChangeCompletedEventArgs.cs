using System;
using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Provides data for the <see cref="PolicySettingsBase.PropertyChangeCompleted"/> event.
    /// </summary>
    public class PropertyChangeCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the set of properties that were changed.
        /// </summary>
        public IEnumerable<string> PropertiesChanged
        {
            get;
            // Only this assembly fills the changed property names.
            internal set;
        }
    }
}
