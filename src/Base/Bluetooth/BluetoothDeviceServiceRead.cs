/*
 * Downloads a file's name or contents from a Bluetooth LE device through one GATT service. The
 * code selects a file by writing its id to one characteristic and reads the name and size from
 * others. Content arrives as notifications on a data characteristic. The download loop writes an
 * offset and a chunk limit, then waits on a semaphore that the notification handler releases when
 * the chunk is complete or a packet breaks sequence. The receive buffer and counters are shared
 * with the handler, which runs on another thread, so a lock guards them. Connect must run before
 * either read method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace LorbeLio.Base.Bluetooth
{
    public class BluetoothDeviceServiceRead : BluetoothDeviceService
    {
        #region Service

        private GattDeviceService _read;
        /// <summary>
        /// Starts at zero with a maximum of one, so it works as a single signal: the handler raises
        /// it and the download loop consumes it.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);
        private readonly object _receiveLock = new object();
        private readonly List<byte> _receiveData = new List<byte>();
        private GattCharacteristic _readId, _readName, _readSize, _readOffset, _readLimit, _readData;
        /// <summary>
        /// While false, incoming notifications are dropped; the loop sets it only while a chunk is
        /// outstanding.
        /// </summary>
        private bool _receiveActive = false;
        /// <summary>
        /// The absolute file offset the next accepted packet must carry. _receiveTotal is the byte
        /// count requested for the current chunk.
        /// </summary>
        private uint _receiveOffset = 0;
        private uint _receiveTotal = 0;

        public static Guid ServiceRead => new Guid("7950bb81-7def-4858-8458-3bf39f896fc6");
        public static Guid CharacteristicReadId => new Guid("4d62e7bb-5b9a-4c24-af8e-106baa80b983");
        public static Guid CharacteristicReadName => new Guid("b9fb1dd7-82c4-43e4-9db4-f223c1aa3714");
        public static Guid CharacteristicReadSize => new Guid("19ed1dc8-bae6-4e30-b329-405d5fafdd9c");
        public static Guid CharacteristicReadOffset => new Guid("939b9876-6d25-499f-89b3-fb118ea23f9c");
        public static Guid CharacteristicReadLimit => new Guid("60371380-8def-4118-a858-c69494e35d34");
        public static Guid CharacteristicReadData => new Guid("4d078d20-e55f-4014-b78c-67f70c0ce707");

        /// <summary>
        /// Each notification starts with a 4-byte offset in platform byte order, followed by
        /// payload bytes; anything shorter than 4 bytes is ignored.
        /// </summary>
        private void ReadData_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            lock (_receiveLock)
            {
                var data = args.CharacteristicValue.ToArray();
                if (data.Length < 4)
                    return;

                var offset = BitConverter.ToUInt32(data, 0);

                if (!_receiveActive)
                    return;

                // A packet is appended only if it continues exactly where the last one ended; with
                // _receiveOffset at 2048, a packet headed 2048 with 180 payload bytes moves it to
                // 2228.
                if (offset == _receiveOffset)
                {
                    var count = data.Length - 4;
                    if (count > 0)
                    {
                        _receiveOffset += (uint)count;
                        _receiveData.AddRange(data.Skip(4));

                        if (_receiveData.Count >= (int)_receiveTotal)
                        {
                            // Wait(0) clears any pending signal first, so Release never pushes the
                            // count past its maximum of one, which would throw.
                            _semaphore.Wait(0);
                            _semaphore.Release();
                        }
                    }
                }
                else
                {
                    // A packet at an unexpected offset ends the chunk early once some data is
                    // held, waking the loop with what was collected. Before any data arrives, the
                    // mismatch is simply ignored.
                    if (_receiveData.Count > 0)
                    {
                        _receiveActive = false;
                        _semaphore.Wait(0);
                        _semaphore.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Selects fileId between two writes of id 0. Returns null if either selecting write or the
        /// name read fails, and an empty string for an empty name.
        /// </summary>
        public async Task<String> ProcessFileReadName(uint fileId)
        {
            if ((await _readId.WriteValueAsync(BitConverter.GetBytes((uint)0).AsBuffer())) != GattCommunicationStatus.Success)
                return null;

            if ((await _readId.WriteValueAsync(BitConverter.GetBytes(fileId).AsBuffer())) != GattCommunicationStatus.Success)
                return null;

            var nameData = await _readName.ReadValueAsync(BluetoothCacheMode.Uncached);
            if (nameData.Status != GattCommunicationStatus.Success)
                return null;

            var data = nameData.Value.Length > 0 ? Encoding.UTF8.GetString(nameData.Value.ToArray()) : "";

            await _readId.WriteValueAsync(BitConverter.GetBytes((uint)0).AsBuffer());

            return data;
        }

        /// <summary>
        /// A failing step clears success, but the sequence continues to the end, so the final write
        /// of id 0 is still attempted.
        /// </summary>
        public async Task<bool> ProcessFileReadData(UInt32 fileId, Stream stream, IProgress<int> progress, CancellationToken ct)
        {
            bool success = true;
            progress?.Report(0);

            if ((await _readId.WriteValueAsync(BitConverter.GetBytes((uint)0).AsBuffer())) != GattCommunicationStatus.Success)
                success = false;

            if ((await _readId.WriteValueAsync(BitConverter.GetBytes(fileId).AsBuffer())) != GattCommunicationStatus.Success)
                success = false;

            var nameData = await _readName.ReadValueAsync(BluetoothCacheMode.Uncached);
            if (nameData.Status != GattCommunicationStatus.Success)
                success = false;

            var sizeData = await _readSize.ReadValueAsync(BluetoothCacheMode.Uncached);
            if (sizeData.Status != GattCommunicationStatus.Success)
                success = false;

            // A missing or shorter-than-4-byte size leaves requestSize at 0, which skips the loop.
            UInt32 requestSize = 0;
            var sizeBytes = sizeData.Status == GattCommunicationStatus.Success && sizeData.Value != null ? sizeData.Value.ToArray() : null;
            if (sizeBytes != null && sizeBytes.Length >= 4)
                requestSize = BitConverter.ToUInt32(sizeBytes, 0);
            else
                success = false;

            if (requestSize > 0)
            {
                UInt32 requestOffset = 0;
                do
                {
                    // Chunks are capped at 2048 bytes; a 5000-byte file is requested as 2048, 2048
                    // and 904.
                    UInt32 requestStep = (requestSize - requestOffset) < 2048 ? (requestSize - requestOffset) : 2048;

                    if (ct.IsCancellationRequested)
                    {
                        success = false;
                        break;
                    }

                    await _readOffset.WriteValueAsync(BitConverter.GetBytes(requestOffset).AsBuffer());


                    // The receive state is armed under the lock before the limit is written, so
                    // any packet that follows is checked against the right offset and count.
                    lock (_receiveLock)
                    {
                        _receiveData.Clear();

                        _receiveOffset = requestOffset;
                        _receiveTotal = requestStep;
                        _receiveActive = true;
                    }

                    await _readLimit.WriteValueAsync(BitConverter.GetBytes(requestStep).AsBuffer());

                    // Waits at most 1000 ms; whatever arrived by then is written. A cancelled
                    // token makes WaitAsync throw instead.
                    await _semaphore.WaitAsync(1000, ct);

                    lock (_receiveLock)
                    {
                        var bytes = _receiveData.ToArray();
                        stream.Write(bytes, 0, bytes.Length);

                        // Advances by the bytes actually received, so a short chunk is
                        // re-requested from the new offset on the next pass. Example: 2048 of 5000
                        // bytes reports 40 percent.
                        requestOffset += (UInt32)(bytes.Length);
                        progress?.Report((int)(requestOffset * 100 / requestSize));

                        _receiveActive = false;
                    }
                }
                while (requestOffset < requestSize);
            }

            if ((await _readId.WriteValueAsync(BitConverter.GetBytes((uint)0).AsBuffer())) != GattCommunicationStatus.Success)
                success = false;

            if (success)
            {
                progress?.Report(100);
            }
            return success;
        }

        /// <summary>
        /// The handler is attached before notifications are enabled, so no packet arrives without
        /// it.
        /// </summary>
        public async override Task Connect(BluetoothLEDevice device)
        {
            _read = await GetService(device, ServiceRead);
            _readId = await GetCharacteristic(_read, CharacteristicReadId);
            _readName = await GetCharacteristic(_read, CharacteristicReadName);
            _readSize = await GetCharacteristic(_read, CharacteristicReadSize);
            _readOffset = await GetCharacteristic(_read, CharacteristicReadOffset);
            _readLimit = await GetCharacteristic(_read, CharacteristicReadLimit);
            _readData = await GetCharacteristic(_read, CharacteristicReadData);
            _readData.ValueChanged += ReadData_ValueChanged;
            await SetCharacteristicConfigurationNotify(_readData, true);
        }

        /// <summary>
        /// Turns notifications off and detaches the handler before disposing the service, then
        /// clears every characteristic reference.
        /// </summary>
        public async override Task Disconnect()
        {
            if (_readData != null)
            {
                await SetCharacteristicConfigurationNotify(_readData, false);
                _readData.ValueChanged -= ReadData_ValueChanged;
            }
            _read?.Dispose();
            System.GC.Collect();
            _readData = null;
            _readLimit = null;
            _readOffset = null;
            _readSize = null;
            _readName = null;
            _readId = null;
            _read = null;
        }
        #endregion
    }
}
