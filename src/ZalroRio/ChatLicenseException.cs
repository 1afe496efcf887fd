/*
 * Exception that records which product's license check failed and puts that type, plus the inner
 * exception's message, into its text. The type is written to and read back from serialization data
 * under the name LicenseType, so the serialization constructor and GetObjectData must keep using
 * the same key.
 */
using System;
using System.Runtime.Serialization;

namespace ZalroRio {
    [Serializable]
    public class ChatLicenseException : Exception, ISerializable {
        public ChatLicenseException(EnumChatLicense licenseType, Exception innerException)
            : base("Check " + licenseType + " License Failed" + (innerException == null ? "" : " : " + innerException.Message))
        {
            _lt = licenseType;
        }

        protected ChatLicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _lt = (EnumChatLicense)info.GetValue("LicenseType", typeof(EnumChatLicense));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("LicenseType", _lt);
        }


        public EnumChatLicense LicenseType {
            get {
                return _lt;
            }
        }

        EnumChatLicense _lt;
    }
}
