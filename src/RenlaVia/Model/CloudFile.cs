/*
 * Describes a cloud file entry as a JSON data contract and decides whether the entry is still
 * usable. GetContent serializes every DataMember property to a UTF-8 JSON string, and LogoImage
 * has no DataMember attribute, so it never reaches that JSON. IsEmpty builds on IsExpired, which
 * compares Expired against the current Unix time in seconds from StaticMethods.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Media.Imaging;

namespace RenlaVia.Model
{
    [DataContract]
    class CloudFile
    {
        /// <summary>
        /// Every string starts empty and every number at zero. A freshly built entry therefore has
        /// no expiry, and because Name and Url are both empty it reports IsEmpty.
        /// </summary>
        internal CloudFile(uint index)
        {
            Error = 0;
            Message = "";
            Device = "";
            Type = 0;
            Index = index;
            Expired = 0;
            Duration = 0;
            Size = 0;
            Password = false;
            Share = false;
            Name = "";
            Url = "";
            Remark = "";
            Code = "";
            TimeStamp = 0;
        }

        [DataMember]
        internal string Device {get;set;}
        [DataMember]
        internal uint Index { get; set; }
        [DataMember]
        internal uint Type { get; set; }
        [DataMember]
        internal bool  Share { get; set; }
        [DataMember]
        internal bool Password { get; set; }
        [DataMember]
        internal uint Duration { get; set; }
        [DataMember]
        internal uint Size { get; set; }
        [DataMember]
        internal string Name { get; set; }
        [DataMember]
        internal string Url { get; set; }
        [DataMember]
        internal string Remark { get; set; }
        [DataMember]
        internal string Code { get; set; }
        [DataMember]
        internal ulong Expired { get; set; }
        [DataMember]
        internal ulong TimeStamp { get; set; }
        [DataMember]
        internal int Error { get; set; }
        [DataMember]
        internal string Message { get; set; }
        internal string GetContent() 
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(GetType());
                ser.WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal bool IsExpired()
        {
            // Only entries of Type 0 can expire, and an Expired value of 0 means there is no
            // expiry. Example: Expired 1000 against a current time of 2000 gives true.
            if (this.Type != 0)
                return false;
            if (Expired > 0 && Expired < Utils.StaticMethods.GetTimeStamp(false))
                return true;
            return false;
        }

        internal bool IsEmpty()
        {
            if (IsExpired())
                return true;
            // An entry that has neither a name nor a URL counts as empty even when it has not
            // expired.
            if (this.Name.Length == 0 && this.Url.Length == 0)
                return true;
            return false;
        }

        internal BitmapImage LogoImage { get; set; }
    }
}
