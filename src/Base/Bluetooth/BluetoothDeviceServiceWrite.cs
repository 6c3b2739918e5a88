/*
 * Sends a file to a Bluetooth LE device through one GATT service that has separate characteristics
 * for file id, size, confirmed write offset and data. Connect resolves the service and
 * characteristics with the base-class helpers GetService and GetCharacteristic.
 * ProcessFileWriteData needs those fields set. It writes the id and the size, then streams the
 * bytes in offset-prefixed chunks and regularly reads back the device's confirmed offset to resume
 * from there. Disconnect disposes the service and clears every field, so Connect must run again
 * before another transfer.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Storage.Streams;

#endregion

namespace LorbeLio.Base.Bluetooth
{
  public class BluetoothDeviceServiceWrite : BluetoothDeviceService
  {
    #region Properties

    public static Guid ServiceWrite { get; } = Guid.Parse("e409bd86-e299-43af-98a2-c89e3a2e91c8");

    public static Guid CharacteristicWriteId { get; } = Guid.Parse("02ec56eb-9fac-4254-9902-2b61e464a880");

    public static Guid CharacteristicWriteName { get; } = Guid.Parse("479fd37a-f3f8-499f-8aa1-0aa7fb8795ba");

    public static Guid CharacteristicWriteSize { get; } = Guid.Parse("65569b16-d332-41ef-83a1-04c9007da37a");

    public static Guid CharacteristicWriteOffset { get; } = Guid.Parse("ff0e68e6-c06c-4163-80ab-3e7090324f84");

    public static Guid CharacteristicWriteData { get; } = Guid.Parse("0f1381fb-e6eb-4319-b15f-1559799e03ff");

    #endregion Properties

    #region Fields

    private Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService _write;
    private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic _writeId;
    private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic _writeSize;
    private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic _writeOffset;
    private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic _writeData;

    /// <summary>
    /// The transfer fails once the confirmed offset has not advanced for longer than this, measured
    /// from maxTimeOut.
    /// </summary>
    private readonly TimeSpan _maxWriteTimeSpan = TimeSpan.FromSeconds(20);

    #endregion Fields

    #region Methods

    /// <summary>
    /// Buffers the whole stream in memory first. Failures mostly clear success instead of throwing,
    /// and a failed id or size write still lets the transfer run. Only a failed id read-back
    /// throws.
    /// </summary>
    public async Task<bool> ProcessFileWriteData(uint fileId, Stream stream, IProgress<int> progress, CancellationToken ct)
    {
      var success = true;
      var fileBytes = new MemoryStream();

      stream.CopyTo(fileBytes);
      var fileBytesArray = fileBytes.ToArray();

      progress?.Report(0);

      // Holds the time of the last forward progress in the confirmed offset, starting at the call.
      var maxTimeOut = DateTime.Now;

      var buffer = BitConverter.GetBytes(fileId).AsBuffer();
      var gattCommunicationStatus = await _writeId.WriteValueAsync(buffer);

      if (gattCommunicationStatus != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
        success = false;

      // Reads the id back uncached to check that the device took it. A mismatch marks failure but
      // does not stop the transfer.
      var readResult = await _writeId.ReadValueAsync(BluetoothCacheMode.Uncached);
      if (readResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
        throw new Exception("Could not read characteristic");

      if (BitConverter.ToUInt32(readResult.Value.ToArray(), 0) != fileId)
        success = false;

      buffer = BitConverter.GetBytes((uint)fileBytesArray.Length).AsBuffer();
      gattCommunicationStatus = await _writeSize.WriteValueAsync(buffer);

      if (gattCommunicationStatus != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
        success = false;

      if (fileBytesArray.Length > 0)
      {
        uint maxOffset = 0;
        uint currentOffset = 0;
        uint chunkCounter = 0;

        while (true)
        {
          if (ct.IsCancellationRequested)
          {
            success = false;
            break;
          }

          var offsetBytes = BitConverter.GetBytes(currentOffset);

          // Each packet is a 4-byte offset followed by at most 16 data bytes. For example, a
          // 40-byte file gives chunks at offsets 0, 16 and 32 with sizes 16, 16 and 8.
          var chunkSize = fileBytesArray.Length - currentOffset < 16 ? (uint)(fileBytesArray.Length - currentOffset) : 16;
          var byteArray = new byte[offsetBytes.Length + chunkSize];
          Array.Copy(offsetBytes, byteArray, offsetBytes.Length);
          Array.Copy(fileBytesArray, currentOffset, byteArray, offsetBytes.Length, chunkSize);

          // The status of a write without response is ignored, so delivery is checked only through
          // the offset read-back.
          await _writeData.WriteValueAsync(byteArray.AsBuffer(), Windows.Devices.Bluetooth.GenericAttributeProfile.GattWriteOption.WriteWithoutResponse);
          
          currentOffset += chunkSize;
          // The device's offset is read after every 1024 chunks, which is 16 KiB, or once the last
          // byte has been sent.
          if (++chunkCounter >= 1024 || currentOffset >= fileBytesArray.Length)
          {
            var writeOffsetResult = await _writeOffset.ReadValueAsync(BluetoothCacheMode.Uncached);
            if (writeOffsetResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
            {
              success = false;
              break;
            }

            var offsetBytesRead = writeOffsetResult.Value.ToArray();
            var confirmedOffset = BitConverter.ToUInt32(offsetBytesRead, 0);
            if (confirmedOffset > maxOffset)
            {
              maxOffset = confirmedOffset;
              maxTimeOut = DateTime.Now;
            }

            // Resending starts from the offset the device confirmed, so this can move backward. If
            // the device reports less than the file length at the end, the loop keeps sending.
            currentOffset = confirmedOffset;
            chunkCounter = 0;

            // The multiplication is done in long, so large files do not wrap.
            progress?.Report((int)(currentOffset * 100L / fileBytesArray.Length));
          }

          // Runs after every chunk, not only at sync points. The loop ends normally only when the
          // confirmed offset reaches the length.
          if (DateTime.Now - maxTimeOut > _maxWriteTimeSpan)
          {
            success = false;
            break;
          }
          else if (currentOffset >= fileBytesArray.Length)
            break;
        }
      }

      // Runs on every path, including cancellation and timeout, and resets the id characteristic
      // to 0.
      gattCommunicationStatus = await _writeId.WriteValueAsync(BitConverter.GetBytes((uint)0).AsBuffer());
      if (gattCommunicationStatus != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
        success = false;

      // 100 is reported only on success; other values come from the sync points.
      if (success)
      {
        progress?.Report(100);
      }

      return success;
    }

    public override async Task Connect(BluetoothLEDevice device)
    {
      _write = await GetService(device, ServiceWrite);
      _writeId = await GetCharacteristic(_write, CharacteristicWriteId);
      await GetCharacteristic(_write, CharacteristicWriteName);
      _writeSize = await GetCharacteristic(_write, CharacteristicWriteSize);
      _writeOffset = await GetCharacteristic(_write, CharacteristicWriteOffset);
      _writeData = await GetCharacteristic(_write, CharacteristicWriteData);
    }

    /// <summary>
    /// Disposes the service and clears the characteristic references, so later transfers fail until
    /// Connect is called again.
    /// </summary>
    public override Task Disconnect()
    {
      _write?.Dispose();
      GC.Collect();

      _writeData = null;
      _writeOffset = null;
      _writeSize = null;
      _writeId = null;
      _write = null;

      return Task.FromResult(false);
    }

    #endregion Methods
  }
}
