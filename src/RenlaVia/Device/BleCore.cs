/*
 * Drives one Bluetooth LE remote through the WinRT GATT API and reports each stage by event.
 * StartMatching binds the device and must come first. FindService then raises
 * GattDeviceServiceAdded for each service, FindCharacteristic raises CharacteristicAdded for each
 * characteristic of a chosen service, and SetOperator is fed chosen characteristics until it
 * returns true. From then on, Write sends bytes and each notification arrives as
 * CharacteristicNotify. A disconnection drops both characteristics, so this chain has to run
 * again, while the advertisement watcher runs on its own and reports every device it hears.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace RenlaVia.Device
{
    /// <summary>
    /// GATT layer of one Bluetooth LE device: matches the device, lists its services and
    /// characteristics, keeps the write and notify characteristics the caller picks, and raises
    /// the notified data. The advertisement watcher reports remotes in range.
    /// </summary>
    internal class BleCore : IDisposable
    {
        internal delegate void ConnectionStatusChangedEvent();
        internal delegate void MessageChangedEvent(byte[] data);
        internal delegate void GattDeviceServiceAddEvent(GattDeviceService service);
        internal delegate void CharacteristicAddedEvent(GattDeviceService service, GattCharacteristic characteristic);
        internal delegate void DeviceWatcherChangedEvent(BluetoothLEDevice device);

        internal event ConnectionStatusChangedEvent ConnectionStatusChanged;
        internal event MessageChangedEvent CharacteristicNotify;
        internal event GattDeviceServiceAddEvent GattDeviceServiceAdded;
        internal event CharacteristicAddedEvent CharacteristicAdded;
        internal event DeviceWatcherChangedEvent DeviceWatcherChanged;

        /// <summary>
        /// The Bluetooth base UUID 0000xxxx-0000-1000-8000-00805F9B34FB with its 16-bit part zero.
        /// </summary>
        private static readonly byte[] BaseUuidTail = new Guid("00000000-0000-1000-8000-00805F9B34FB").ToByteArray().Skip(4).ToArray();

        private BluetoothLEDevice device;
        /// <summary>
        /// Both fields may hold the same characteristic when it allows both writing and notifying.
        /// Both are null before SetOperator and again after a disconnection.
        /// </summary>
        private GattCharacteristic writeCharacteristic;
        private GattCharacteristic notifyCharacteristic;
        private BluetoothLEAdvertisementWatcher advertisementWatcher;

        /// <summary>
        /// The 16-bit id of a UUID built on the Bluetooth base UUID, e.g. 0xAF00 for
        /// 0000af00-0000-1000-8000-00805f9b34fb; 0 for any other UUID.
        /// </summary>
        internal ushort ConvertUuidToShortId(Guid uuid)
        {
            byte[] bytes = uuid.ToByteArray();
            // ToByteArray writes the first 32-bit field little-endian, so for 0000af00-… the bytes
            // begin 00 AF 00 00. Bytes 2-3 are that field's high half and must be zero, and the
            // remaining twelve bytes must match the base UUID's.
            if (bytes[2] != 0 || bytes[3] != 0 || !bytes.Skip(4).SequenceEqual(BaseUuidTail))
                return 0;
            // The bytes 00 AF, read as a little-endian ushort, give 0xAF00.
            return BitConverter.ToUInt16(bytes, 0);
        }

        internal string GetServiceInfo(GattDeviceService service)
        {
            // For example, this gives "0xAF00 (0000af00-0000-1000-8000-00805f9b34fb)". A UUID that
            // is not built on the base UUID shows 0x0000.
            return string.Format("0x{0:X4} ({1})", ConvertUuidToShortId(service.Uuid), service.Uuid);
        }

        internal string GetCharacteristicInfo(GattCharacteristic characteristic)
        {
            return string.Format("0x{0:X4} ({1}) {2}", ConvertUuidToShortId(characteristic.Uuid), characteristic.Uuid, characteristic.CharacteristicProperties);
        }

        /// <summary>
        /// Binds to the device; its connection changes are raised as ConnectionStatusChanged.
        /// </summary>
        internal void StartMatching(BluetoothLEDevice dev)
        {
            // Rebinding the same device returns early, so its handler is not attached twice.
            if (device == dev)
                return;
            // The previous device is unhooked so that it stops raising ConnectionStatusChanged
            // here.
            if (device != null)
                device.ConnectionStatusChanged -= OnConnectionStatusChanged;
            device = dev;
            device.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // The characteristics are found anew after a reconnection, and SetOperator then
            // reports the pair complete again.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                ReleaseCharacteristics();
            // Raised for every change, with no arguments, and only after the characteristics have
            // been released on a disconnect.
            ConnectionStatusChanged?.Invoke();
        }

        private void ReleaseCharacteristics()
        {
            if (notifyCharacteristic != null)
            {
                notifyCharacteristic.ValueChanged -= OnValueChanged;
                // Disposing the service releases the GATT session the notify characteristic came
                // from.
                notifyCharacteristic.Service.Dispose();
                notifyCharacteristic = null;
            }
            writeCharacteristic = null;
        }

        /// <summary>
        /// Raises GattDeviceServiceAdded for each service of the matched device.
        /// </summary>
        internal async void FindService()
        {
            // As an async void method, its caller cannot await it or catch its errors. Any
            // failure, including a null device, is only traced here and ends the search without
            // raising anything.
            try
            {
                // Uncached reads the services from the device itself rather than from the system
                // cache, so a reconnection sees the current list.
                var result = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (result.Status != GattCommunicationStatus.Success)
                {
                    Trace.WriteLine("获取蓝牙服务失败: " + result.Status);
                    return;
                }
                foreach (var service in result.Services)
                    GattDeviceServiceAdded?.Invoke(service);
            }
            catch (Exception e)
            {
                Trace.WriteLine("获取蓝牙服务错误: " + e.Message);
            }
        }

        /// <summary>
        /// Raises CharacteristicAdded for each characteristic of the service.
        /// </summary>
        internal async void FindCharacteristic(GattDeviceService service)
        {
            try
            {
                // This is read uncached for the same reason as the services, and failures here are
                // likewise only traced.
                var result = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                if (result.Status != GattCommunicationStatus.Success)
                {
                    Trace.WriteLine("获取蓝牙特性失败: " + result.Status);
                    return;
                }
                foreach (var characteristic in result.Characteristics)
                    CharacteristicAdded?.Invoke(service, characteristic);
            }
            catch (Exception e)
            {
                Trace.WriteLine("获取蓝牙特性错误: " + e.Message);
            }
        }

        /// <summary>
        /// Takes the characteristic as the write one, the notify one, or both, as its properties
        /// allow, and enables its notifications. True when this call completes the pair.
        /// </summary>
        internal bool SetOperator(GattCharacteristic characteristic)
        {
            // ready records whether a pair existed before this call, so the result is true only on
            // the call that completes the pair. For example, a write-only characteristic followed
            // by a notify-only one returns false and then true, and any later call returns false.
            bool ready = writeCharacteristic != null && notifyCharacteristic != null;
            var properties = characteristic.CharacteristicProperties;
            // Either write property qualifies, and a later write-capable characteristic replaces
            // an earlier one.
            if ((properties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) != 0)
            {
                writeCharacteristic = characteristic;
            }
            if ((properties & GattCharacteristicProperties.Notify) != 0)
            {
                // The old notify characteristic is unhooked so it no longer raises
                // CharacteristicNotify.
                if (notifyCharacteristic != null)
                    notifyCharacteristic.ValueChanged -= OnValueChanged;
                notifyCharacteristic = characteristic;
                notifyCharacteristic.ValueChanged += OnValueChanged;
                // EnableNotify is not awaited, so SetOperator can return true before the device
                // has accepted the notification setting.
                EnableNotify(characteristic);
            }
            return !ready && writeCharacteristic != null && notifyCharacteristic != null;
        }

        private async void EnableNotify(GattCharacteristic characteristic)
        {
            try
            {
                // Writing the client configuration descriptor asks the device to send
                // notifications. The returned status is only traced.
                var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                Trace.WriteLine("开启蓝牙通知: " + status);
            }
            catch (Exception e)
            {
                Trace.WriteLine("开启蓝牙通知错误: " + e.Message);
            }
        }

        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The buffer is copied into a new array of exactly its Length, so handlers get a plain
            // byte array of the notified bytes.
            var data = new byte[args.CharacteristicValue.Length];
            DataReader.FromBuffer(args.CharacteristicValue).ReadBytes(data);
            CharacteristicNotify?.Invoke(data);
        }

        internal async void Write(byte[] data)
        {
            // Reading the field once keeps the characteristic fixed even if a disconnection clears
            // the field during the await. With no pair yet, nothing is sent.
            var characteristic = writeCharacteristic;
            if (characteristic == null)
                return;
            try
            {
                var writer = new DataWriter();
                writer.WriteBytes(data);
                // A write without response is used when the characteristic allows it; otherwise
                // the write waits for the device's acknowledgement.
                var option = (characteristic.CharacteristicProperties & GattCharacteristicProperties.WriteWithoutResponse) != 0
                    ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse;
                await characteristic.WriteValueAsync(writer.DetachBuffer(), option);
            }
            catch (Exception e)
            {
                Trace.WriteLine("蓝牙写入错误: " + e.Message);
            }
        }

        /// <summary>
        /// Watches advertisements and raises DeviceWatcherChanged with each device heard.
        /// </summary>
        internal void StartBleDeviceWatcher()
        {
            advertisementWatcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning also requests scan responses, not only the advertisements
            // themselves.
            advertisementWatcher.ScanningMode = BluetoothLEScanningMode.Active;
            advertisementWatcher.Received += OnAdvertisementReceived;
            advertisementWatcher.Start();
        }

        private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                // Every advertisement is resolved to a device, so a remote that advertises
                // repeatedly is raised once per advertisement. A null result raises nothing.
                var dev = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);
                if (dev != null)
                    DeviceWatcherChanged?.Invoke(dev);
            }
            catch (Exception e)
            {
                Trace.WriteLine("蓝牙广播错误: " + e.Message);
            }
        }

        public void Dispose()
        {
            if (advertisementWatcher != null)
            {
                advertisementWatcher.Received -= OnAdvertisementReceived;
                advertisementWatcher.Stop();
                advertisementWatcher = null;
            }
            // After Dispose no device or characteristic is held, so Write does nothing and a later
            // StartMatching can bind a device again.
            ReleaseCharacteristics();
            if (device != null)
            {
                device.ConnectionStatusChanged -= OnConnectionStatusChanged;
                device = null;
            }
        }
    }
}
