/*
 * Carries optional OIDC sign-in details. After the version byte, a flag says whether the info is
 * absent. Only when the info is present do the provider name and the sign-in URL follow, in that
 * order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class OidcSignInInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public OidcSignInInfo SignInInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (SignInInfo == null)
            {
                // The flag is true when the info is null, which is the opposite of StringMessage,
                // where true means a value follows.
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);
            writer.WriteString(SignInInfo.ProviderName);
            writer.WriteString(SignInInfo.SignInUrl);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            bool signInInfoIsNull = reader.ReadBoolean();
            if (signInInfoIsNull)
            {
                return;
            }

            // A new object is built only when data follows. Its two strings are read in the order
            // they were written, so SignInInfo stays unassigned when the flag is true.
            SignInInfo = new OidcSignInInfo();
            SignInInfo.ProviderName = reader.ReadString();
            SignInInfo.SignInUrl = reader.ReadString();
        }
    }
}
