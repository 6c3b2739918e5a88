/*
 * Holds application-wide state in one shared instance: the device in use, two flags, and a channel
 * for status messages. Setting ActiveDevice raises PropertyChanged only when the reference
 * actually changes. AppMessage raises AppMessageReceived so that subscribers can show the text
 * along with its error flag.
 */
using LorbeLio.Base;
using System;
using System.ComponentModel;

namespace LorbeLio.Model
{
    // Singleton
    public sealed class AppState : INotifyPropertyChanged
    {
        public static AppState Instance { get; } = new AppState();

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<AppMessageEventArgs> AppMessageReceived;
        
        public bool DebugFlagSet { get; set; }
        public bool NoZipCheckSet { get; set; }

        /// <summary>
        /// The private constructor leaves Instance as the only object of this type.
        /// </summary>
        private AppState() { }

        public Device ActiveDevice
        {
            get
            {
                return _activeDevice;
            }
            set
            {
                // This compares references, so assigning the same device again raises no
                // notification.
                if (_activeDevice == value)
                {
                    return;
                }
                
                _activeDevice = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveDevice"));
            }
        }

        public void AppMessage(string message, bool error = false)
        {
            // Listeners run synchronously on the calling thread. With no subscribers the message
            // is dropped.
            AppMessageReceived?.Invoke(this, new AppMessageEventArgs(message, error));
        }

        public class AppMessageEventArgs : EventArgs
        {
            public string Message { get; }
            public bool Error { get; }

            public AppMessageEventArgs(string message, bool err = false)
            {
                Message = message;
                Error = err;
            }
        }
        private Device _activeDevice;
    }
}
