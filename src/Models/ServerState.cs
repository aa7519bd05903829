/*
 * Holds a server slot's name, display name and state for data binding. Each setter raises
 * PropertyChanged with its own property name, so bound labels refresh, even when the new value
 * equals the old one.
 */
using System.ComponentModel;

namespace QuikLauncher.Models
{
    public enum State
    {
        None,
        Accessable,
        Active
    }

    /// <summary>
    /// A server slot of the main window; its labels bind DisplayName.
    /// </summary>
    public class ServerState : INotifyPropertyChanged
    {
        #region Fields

        private string _name;
        private string _displayName;
        private State _state;

        #endregion

        /// <summary>
        /// State stays at None until its setter is called, and the constructor raises no change
        /// notice.
        /// </summary>
        public ServerState(string name, string displayName)
        {
            _name = name;
            _displayName = displayName;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                RaisePropertyChanged("DisplayName");
            }
        }

        public State State
        {
            get { return _state; }
            set
            {
                // Any value is stored and announced; nothing limits which State a slot may move
                // to.
                _state = value;
                RaisePropertyChanged("State");
            }
        }

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // Does nothing while no handler is attached, as when the object is not yet bound.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
