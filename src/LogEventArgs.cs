/*
 * Carries one log entry as event arguments: its text, a LogLayer level and optional extra data,
 * set only by the constructor.
 */
using System;
namespace QuikLauncher
{
    public class LogEventArgs : EventArgs
    {
        string _message = null;
        LogLayer _layer = LogLayer.User;
        string _data = null;

        public string Message
        {
            get { return _message; }
            private set { _message = value; }
        }

        public LogLayer Layer
        {
            get { return _layer; }
            private set { _layer = value; }
        }

        public string Data
        {
            get { return _data; }
            private set { _data = value; }
        }

        /// <summary>
        /// Both optional parameters match the field initialisers, so leaving them out gives a
        /// User-level entry with null data.
        /// </summary>
        public LogEventArgs(string message, LogLayer layer = LogLayer.User, string data = null)
        {
            this.Message = message;
            this.Layer = layer;
            this.Data = data;
        }
    }
}
