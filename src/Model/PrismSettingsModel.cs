/*
 * Data-contract settings object mapping keys autoLogin and version; PrismMode lacks DataMember, so
 * that serialization leaves it untouched.
 */
using System.Runtime.Serialization;

namespace IxdeRo.Mobile.Core.Model
{
    [DataContract]
    public class PrismSettingsModel
    {
        public Enumerations.PrismMode PrismMode { get; set; }

        [DataMember(Name = "autoLogin")]
        public bool AutoLogin { get; set; }

        [DataMember(Name = "version")]
        public string APIVersion { get; set; }

    }
}
