/*
 * Data shapes for a software-update exchange. UpdaterEvent lists the stages an update can report.
 * UpdaterVersion holds the version record that is serialized through its data-contract members.
 * UpdaterRequest carries the device's identity and current version, plus a Result record created
 * in its constructor with the same Target.
 */
using System;
using System.Runtime.Serialization;

namespace Presenter.Updater {
    enum UpdaterEvent {
        Ready,
        Confirm,
        Downloading,
        Lastest,
        UpdateInfo,
    }

    /// <summary>
    /// Only the members marked DataMember are serialized. The data-contract serializers do not run
    /// constructors on deserialization, so Target is set only if the data carries it.
    /// </summary>
    [DataContract]
    class UpdaterVersion {

        [DataMember]
        internal string Target { get; set; }
        [DataMember]
        internal string Version { get; set; }
        [DataMember]
        internal string MD5 { get; set; }
        [DataMember]
        internal string Url { get; set; }
        [DataMember]
        internal string Description { get; set; }
        [DataMember]
        internal string Model { get; set; }
        [DataMember]
        internal string Vender { get; set; }




        internal UpdaterVersion(string target) {
            Target = target;
        }
    }

    class UpdaterRequest {
        internal string Target { get; set; }
        internal string Model { get; set; }
        internal string Vender { get; set; }
        internal string DeviceId { get; set; }
        internal string Version { get; set; }
        /// <summary>
        /// Result is a field, not a property, and the constructor makes it non-null with Target
        /// copied from the request.
        /// </summary>
        internal UpdaterVersion Result;

        internal UpdaterRequest(string target, string model, string vender, string deviceId, string version) {
            this.Target = target;
            this.Model = model;
            this.Vender = vender;
            this.DeviceId = deviceId;
            this.Version = version;
            this.Result = new UpdaterVersion(target);
        }
    }
}
