/*
 * Builds the metadata record that goes with saved ink pages and writes it to a stream as JSON. The
 * constructor fills in the page count, the device model and the application name. Version starts
 * at 1 and Signature is left unset, so a newly built record serializes Signature as null.
 */
namespace Presenter.Windows {
    using RenlaVia.Utils;
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class InkMeta {
        [DataMember]
        public int Pages { get; set; }
        [DataMember]
        public int Version { get; set; } = 1;
        [DataMember]
        public string Model { get; set; }
        [DataMember]
        public string AppName { get; set; }
        [DataMember]
        public string Signature { get; set; }

        public InkMeta(int pages) {
            Pages = pages;
            // This queries the device each time an InkMeta is constructed.
            Model = RenlaVia.Device.DeviceHid.GetDeviceModel();
            AppName = StaticMethods.GetResource("ApplicationName");
        }
        /// <summary>
        /// Serialization errors are traced and passed on to the caller, whose stream may then hold
        /// partial JSON.
        /// </summary>
        public void Save(Stream stream) {
            try {
                // A new serializer is built on every call. WriteObject writes from the stream's
                // current position.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(InkMeta));
                serializer.WriteObject(stream, this);
            } catch(Exception ex) {
                System.Diagnostics.Trace.WriteLine("写入Meta信息错误: " + ex.Message);
                throw;
            }

        }
    }
}
