/*
 * Builds and encodes the call-context messages: one full context message carrying credentials,
 * organization, machine name, security context, transaction and client version, and three smaller
 * change messages that each carry one altered part (the transaction, the security context with an
 * optional import author, or the credentials). Each Serialize starts by writing its version
 * through MethodVersion, and each Deserialize starts by reading one byte as that version.
 * Deserialize rejects a version it does not know by throwing a version-not-supported exception
 * before any field is read. After the version, fields are written and read in the same fixed
 * order. The creator class at the end hands out a new instance of each message through its
 * interface.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.Utils;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Full call context. Version 0 carries the base fields, and version 1 appends the import
    /// author string. The field initializers give every field except credentials, organization and
    /// import author a value (local machine name, normal security context, implicit transaction),
    /// so a message serialized without Initialize still writes them.
    /// </summary>
    public class CmCallContextMessage : ICmCallContextMessage
    {
        #region INetworkMessage Members

        /// <summary>
        /// The write order here must match the read order in Deserialize field for field, because
        /// nothing on the wire marks where one field ends and the next begins.
        /// </summary>
        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mCallContextVersion);
            SerializedCredentials.Serialize(mUserCredentials, writer);

            // A null organization is written as an empty string rather than passed to WriteString
            // as null.
            if (mOrganization != null)
                writer.WriteString(mOrganization);
            else
                writer.WriteString(string.Empty);

            writer.WriteString(mMachineName);
            // The security context enum goes out as a single byte, and Deserialize casts it back.
            writer.WriteByte((byte)mSecurityCtx);
            SerializedGuid.Serialize(mCurrentTransaction, writer);
            writer.WriteString(mVersion);
            writer.WriteInt16(mFullVersion);

            // Only version 1 appends the import author, with a null author written as an empty
            // string. For version 0, nothing follows the full version.
            if (mCallContextVersion == IMPORT_AUTHOR_FIELD_VERSION)
            {
                if (mImportAuthor == null)
                    writer.WriteString(string.Empty);
                else
                    writer.WriteString(mImportAuthor);
            }
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            // The version read here is used only to pick the layout. It is not stored in
            // mCallContextVersion, so serializing this instance again uses whatever version
            // SetVersion or Initialize last set.
            byte version = reader.ReadByte();
             
            // Versions 0 and 1 are accepted. A higher byte throws before any field is read, so the
            // fields keep their previous values.
            if (version > IMPORT_AUTHOR_FIELD_VERSION)
            {
                throw new CmCallContextMessageVersionNotSupportedException(
                    DEFAULT_VERSION, DEFAULT_VERSION, version);
            }

            // version 0
            mUserCredentials = SerializedCredentials.Deserialize(reader);
            mOrganization = reader.ReadString();

            // Surrounding whitespace is removed, so " org1 " becomes "org1". A null or empty value
            // is left as it is.
            if (!string.IsNullOrEmpty(mOrganization))
                mOrganization = mOrganization.Trim();

            mMachineName = reader.ReadString();
            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();
            mCurrentTransaction = SerializedGuid.Deserialize(reader);
            mVersion = reader.ReadString();
            mFullVersion = reader.ReadInt16();            

            // version 1
            if (version == IMPORT_AUTHOR_FIELD_VERSION)
                mImportAuthor = reader.ReadString();
        }

        #endregion

        #region ICmCallContextMessage Members

        /// <summary>
        /// Overrides the version that Initialize chose. Serialize writes the import author only
        /// when this value is exactly 1.
        /// </summary>
        void ICmCallContextMessage.SetVersion(byte version)
        {
            mCallContextVersion = version;
        }

        void ICmCallContextMessage.Initialize(
            System.Guid currentTransaction, string machineName, string organization,
            CmCallContext.SecurityContext securityCtx, Credentials userCredentials,
            string version, short fullVersion, string importAuthor)
        {
            mCurrentTransaction = currentTransaction;
            mMachineName = machineName;
            mOrganization = organization;
            mSecurityCtx = securityCtx;
            mUserCredentials = userCredentials;
            mVersion = version;
            mFullVersion = fullVersion;
            mImportAuthor = importAuthor;

            // The wire version follows the import author. A null or empty author gives version 0
            // and no author field, and any other author gives version 1.
            if (string.IsNullOrEmpty(importAuthor))
                mCallContextVersion = DEFAULT_VERSION;
            else
                mCallContextVersion = IMPORT_AUTHOR_FIELD_VERSION;
        }

        System.Guid ICmCallContextMessage.CurrentTransaction
        {
            get { return mCurrentTransaction; }
            set { mCurrentTransaction = value; }
        }

        CmCallContext.SecurityContext ICmCallContextMessage.SecurityCtx
        {
            get { return mSecurityCtx; }
            set { mSecurityCtx = value; }
        }

        Credentials ICmCallContextMessage.UserCredentials
        {
            get { return mUserCredentials; }
            set { mUserCredentials = value; }
        }

        string ICmCallContextMessage.ImportAuthor
        {
            get { return mImportAuthor; }
            set { mImportAuthor = value; }
        }

        /// <summary>
        /// Organization, MachineName, Version and FullVersion have no setters, so only Initialize
        /// and Deserialize change them.
        /// </summary>
        string ICmCallContextMessage.Organization
        {
            get { return mOrganization; }
        }

        string ICmCallContextMessage.MachineName
        {
            get { return mMachineName; }
        }

        string ICmCallContextMessage.Version
        {
            get { return mVersion; }
        }

        short ICmCallContextMessage.FullVersion
        {
            get { return mFullVersion; }
        }

        #endregion

        Credentials mUserCredentials = null;
        string mOrganization = null;
        /// <summary>
        /// Taken from CmEnvironment when the message is constructed, so a deserialized message
        /// overwrites it with the sender's value.
        /// </summary>
        string mMachineName = CmEnvironment.MachineName;
        CmCallContext.SecurityContext mSecurityCtx =
            CmCallContext.SecurityContext.ctxNormal;
        System.Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
        string mVersion = string.Empty;
        short mFullVersion = 0;
        string mImportAuthor;

        /// <summary>
        /// The version written by Serialize. Deserialize never updates it.
        /// </summary>
        byte mCallContextVersion = DEFAULT_VERSION;

        const byte DEFAULT_VERSION = 0;
        const byte IMPORT_AUTHOR_FIELD_VERSION = 1;
    }

    /// <summary>
    /// Raised by CmCallContextMessage.Deserialize. It exposes the supported range and the rejected
    /// byte as public fields so callers can inspect them.
    /// </summary>
    public class CmCallContextMessageVersionNotSupportedException : System.Exception
    {
        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;

        public CmCallContextMessageVersionNotSupportedException(
            byte minVersionSupported, byte maxVersionSupported, byte versionNotSupported)
        {
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }
    }


    /// <summary>
    /// Change message for the current transaction. It has a single layout, version 0, holding just
    /// the transaction GUID.
    /// </summary>
    public class CmCallContextChangeInCurrentTransactionMessage :
        ITransactionCtxChange, ICtxChangeMsg
    {
        #region INetworkMessage Members

        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);

            SerializedGuid.Serialize(mTransactionId, writer);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            // Only version 0 is accepted, and any other byte throws.
            if (version != VERSION)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.TransactionChanged,
                    VERSION, VERSION, version);
            }

            // version 0
            mTransactionId = SerializedGuid.Deserialize(reader);
        }

        #endregion

        #region ICtxChangeMsg Members

        /// <summary>
        /// Explicit implementation, so it is reached only through ICtxChangeMsg. Calling GetType on
        /// a class-typed reference still gets System.Object.GetType.
        /// </summary>
        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.TransactionChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        #endregion

        #region ITransactionCtxChange Members

        System.Guid ITransactionCtxChange.GetTransactionId()
        {
            return mTransactionId;
        }

        void ITransactionCtxChange.SetTransactionId(System.Guid trId)
        {
            mTransactionId = trId;
        }

        #endregion

        System.Guid mTransactionId;
        byte mVersion = VERSION;

        const byte VERSION = 0;
    }

    /// <summary>
    /// Change message for the security context. Version 0 holds the context byte, and version 1
    /// also holds the import author.
    /// </summary>
    public class CmCallContextChangeInSecurityCtxMessage :
        ISecCtxChange, ICtxChangeMsg
    {
        #region INetworkMessage Members

        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);

            writer.WriteByte((byte)mSecurityCtx);

            // The author follows the context byte only in version 1, which SetSecurityCtx selects
            // when it is given a non-empty author.
            if (mVersion == IMPORT_AUTHOR_VERSION)
                writer.WriteString(mImportAuthor);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();
            // Versions 0 and 1 are accepted, and anything higher throws.
            if (version > IMPORT_AUTHOR_VERSION)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.SecurityCtxChanged,
                    VERSION, VERSION, version);
            }

            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();

            if (version == IMPORT_AUTHOR_VERSION)
                mImportAuthor = reader.ReadString();
        }

        #endregion

        #region ICtxChangeMsg Members

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.SecurityCtxChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        #endregion

        #region ISecCtxChange Members

        CmCallContext.SecurityContext ISecCtxChange.GetSecurityCtx()
        {
            return mSecurityCtx;
        }

        string ISecCtxChange.GetImportAuthor()
        {
            return mImportAuthor;
        }

        void ISecCtxChange.SetSecurityCtx(CmCallContext.SecurityContext ctx, string importAuthor)
        {
            mSecurityCtx = ctx;

            // A null or empty author leaves both mImportAuthor and mVersion unchanged, so an
            // author and version 1 from an earlier call remain in place.
            if (!string.IsNullOrEmpty(importAuthor))
            {
                mImportAuthor = importAuthor;
                mVersion = IMPORT_AUTHOR_VERSION;
            }
        }

        #endregion

        CmCallContext.SecurityContext mSecurityCtx;
        string mImportAuthor;
        byte mVersion = VERSION;

        const byte VERSION = 0;
        const byte IMPORT_AUTHOR_VERSION = 1;
    }

    /// <summary>
    /// Change message for the credentials. It has a single layout, version 0, holding the
    /// serialized credentials.
    /// </summary>
    class CmCallContextChangeInCredentialsMessage :
        ICredsCtxChange, ICtxChangeMsg
    {
        #region INetworkMessage Members

        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);

            SerializedCredentials.Serialize(mUserCredentials, writer);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version != VERSION)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.CredentialsChanged, VERSION, VERSION, version);
            }

            mUserCredentials = SerializedCredentials.Deserialize(reader);
        }

        #endregion

        #region ICtxChangeMsg Members

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.CredentialsChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        #endregion

        #region ICredsCtxChange Members

        Credentials ICredsCtxChange.GetUserCredentials()
        {
            return mUserCredentials;
        }

        void ICredsCtxChange.SetUserCredentials(Credentials creds)
        {
            mUserCredentials = creds;
        }

        #endregion

        Credentials mUserCredentials;
        /// <summary>
        /// No initializer, so it starts at the byte default 0, which equals VERSION.
        /// </summary>
        byte mVersion;

        const byte VERSION = 0;
    }

    public class CmCallContextChangeVersionNotSupportedException : System.Exception
    {
        public ChangeInCallContext Type;
        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;

        public CmCallContextChangeVersionNotSupportedException(
            ChangeInCallContext type,
            byte minVersionSupported, byte maxVersionSupported, byte versionNotSupported)
        {
            Type = type;
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }

        /// <summary>
        /// Searches the list in order and returns the first exception whose Type matches. It
        /// returns null if none matches or the list is empty.
        /// </summary>
        public static CmCallContextChangeVersionNotSupportedException Get(
            ChangeInCallContext type,
            List<CmCallContextChangeVersionNotSupportedException> exceptions)
        {
            foreach (CmCallContextChangeVersionNotSupportedException ex in exceptions)
            {
                if (ex.Type == type) return ex;
            }
            return null;
        }
    }


    /// <summary>
    /// Factory that returns a new message instance on every call, typed as the interface the caller
    /// fills and serializes.
    /// </summary>
    public class CallCtxMessageObjCreator : ICallCtxMsgObjCreator
    {
        ICmCallContextMessage ICallCtxMsgObjCreator.CreateCtxMsg()
        {
            return new CmCallContextMessage();
        }

        ITransactionCtxChange ICallCtxMsgObjCreator.CreateTransCtxChangeMsg()
        {
            return new CmCallContextChangeInCurrentTransactionMessage();
        }

        ISecCtxChange ICallCtxMsgObjCreator.CreateSecurityCtxChangeMsg()
        {
            return new CmCallContextChangeInSecurityCtxMessage();
        }

        ICredsCtxChange ICallCtxMsgObjCreator.CreateCredsCtxChangeMsg()
        {
            return new CmCallContextChangeInCredentialsMessage();
        }
    }
}
