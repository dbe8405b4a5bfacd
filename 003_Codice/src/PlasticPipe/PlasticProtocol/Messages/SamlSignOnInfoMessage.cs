/*
 * Carries optional SAML sign-on details using the same null-flag scheme as OidcSignInInfoMessage.
 * The message is the version byte, then a flag that is true when the info is null. Only when the
 * info is present does the sign-on URL follow.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SamlSignOnInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public SamlSignOnInfo SignOnInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (SignOnInfo == null)
            {
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);
            writer.WriteString(SignOnInfo.SignOnUrl);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            bool signOnInfoIsNull = reader.ReadBoolean();
            if (signOnInfoIsNull)
            {
                return;
            }

            // A new SamlSignOnInfo is created only when the flag says data follows; otherwise
            // SignOnInfo is not assigned.
            SignOnInfo = new SamlSignOnInfo();
            SignOnInfo.SignOnUrl = reader.ReadString();
        }
    }
}
