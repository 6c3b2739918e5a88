using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeLio.Base
{
    /// <summary>
    /// Base of every device link. Runs one operation at a time, shows it in State and hands the
    /// link-specific work to the Process members.
    /// </summary>
    public abstract class Device
    {
        public enum DeviceState
        {
            Disconnected,
            Connecting,
            Connected,
            Working,
            CloudMode
        }

        /// <summary>
        /// Ids start at 1, because the Bluetooth services use 0 for "no file".
        /// </summary>
        public enum FileId
        {
            Firmware = 1,
            ConfigurationData = 2,
            DataLog = 3
        }

        public class StateChangedEventArgs : EventArgs
        {
            public DeviceState State { get; }

            public StateChangedEventArgs(DeviceState state)
            {
                State = state;
            }
        }

        /// <summary>
        /// Raised on the thread that changed the state; the awaits here keep the caller's context,
        /// so handlers may touch the UI.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;

        private readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);
        private CancellationTokenSource _operation = new CancellationTokenSource();
        private DeviceState _state = DeviceState.Disconnected;

        public DeviceState State
        {
            get { return _state; }
            private set
            {
                if (_state == value)
                {
                    return;
                }

                _state = value;
                StateChanged?.Invoke(this, new StateChangedEventArgs(value));
            }
        }

        public async Task ConnectAsync()
        {
            _operation = new CancellationTokenSource();
            State = DeviceState.Connecting;
            if (!await ProcessConnectAsync(_operation.Token))
            {
                throw new Exception("Could not connect to the device");
            }
            State = DeviceState.Connected;
        }

        public async Task DisconnectAsync()
        {
            // The running operation is stopped first, so the link is not released under it.
            _operation.Cancel();
            await _operationLock.WaitAsync();
            try
            {
                await ProcessDisconnectAsync();
            }
            finally
            {
                _operationLock.Release();
            }
            State = DeviceState.Disconnected;
        }

        /// <summary>
        /// Stops the running transfer or cloud mode and returns once it has ended.
        /// </summary>
        public async Task CancelAsync()
        {
            _operation.Cancel();
            await _operationLock.WaitAsync();
            _operationLock.Release();
        }

        public Task<string> FileReadNameAsync(FileId id)
        {
            return RunAsync(DeviceState.Working, ct => ProcessFileReadNameAsync(id));
        }

        public async Task FileReadDataAsync(FileId id, Stream stream, IProgress<int> progress)
        {
            if (!await RunAsync(DeviceState.Working, ct => ProcessFileReadDataAsync(id, stream, progress, ct)))
            {
                throw new Exception("The file was not received");
            }
        }

        public async Task FileWriteDataAsync(FileId id, Stream stream, IProgress<int> progress)
        {
            if (!await RunAsync(DeviceState.Working, ct => ProcessFileWriteDataAsync(id, stream, progress, ct)))
            {
                throw new Exception("The file was not sent");
            }
        }

        public Task<bool> GetTermsAndConditionsAccepted()
        {
            return RunAsync(DeviceState.Working, ProcessGetTermsAndConditionsAcceptedAsync);
        }

        public Task<bool> SetTermsAndConditionsAccepted(bool accepted)
        {
            return RunAsync(DeviceState.Working, ct => ProcessSetTermsAndConditionsAcceptedAsync(ct, accepted));
        }

        public Task<string> GetDeviceIdentifier()
        {
            return RunAsync(DeviceState.Working, ProcessGetDeviceIdentifierAsync);
        }

        /// <summary>
        /// Relays the device's cloud traffic until cancelled or the link ends; a device that was
        /// released on the way ends Disconnected.
        /// </summary>
        public Task CloudMode()
        {
            return RunAsync(DeviceState.CloudMode, async ct =>
            {
                bool linkKept = await ProcessCloudModeAsync(ct);
                if (!linkKept)
                {
                    State = DeviceState.Disconnected;
                }
                return linkKept;
            });
        }

        /// <summary>
        /// Served by the running cloud mode, so it takes no lock and changes no state.
        /// </summary>
        public Task<string> GetCloudKey()
        {
            return ProcessGetCloudKeyAsync(CancellationToken.None);
        }

        private async Task<T> RunAsync<T>(DeviceState working, Func<CancellationToken, Task<T>> process)
        {
            await _operationLock.WaitAsync();
            try
            {
                _operation = new CancellationTokenSource();
                State = working;
                return await process(_operation.Token);
            }
            finally
            {
                // Connected is set before the lock is free, so a caller that waited for the lock
                // sees it.
                if (State == working)
                {
                    State = DeviceState.Connected;
                }
                _operationLock.Release();
            }
        }

        protected abstract Task<bool> ProcessConnectAsync(CancellationToken ct);
        protected abstract Task ProcessDisconnectAsync();
        protected abstract Task<string> ProcessFileReadNameAsync(FileId id);
        protected abstract Task<bool> ProcessFileReadDataAsync(FileId id, Stream stream, IProgress<int> progress,
            CancellationToken ct);
        protected abstract Task<bool> ProcessFileWriteDataAsync(FileId id, Stream stream, IProgress<int> progress,
            CancellationToken ct);
        protected abstract Task<bool> ProcessCloudModeAsync(CancellationToken ct);
        protected abstract Task<bool> ProcessGetTermsAndConditionsAcceptedAsync(CancellationToken ct);
        protected abstract Task<bool> ProcessSetTermsAndConditionsAcceptedAsync(CancellationToken ct, bool accepted);
        protected abstract Task<string> ProcessGetDeviceIdentifierAsync(CancellationToken ct);
        protected abstract Task<string> ProcessGetCloudKeyAsync(CancellationToken ct);
    }
}
