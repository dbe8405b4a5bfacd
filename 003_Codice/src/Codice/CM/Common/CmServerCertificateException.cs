/*
 * Exception with the fixed id INVALID_SERVER_CERTIFICATE_ERROR that carries a PlasticCertInfo and
 * a message string as its two arguments. The constructor stores them as {cert, msg}, so
 * Certificate reads position 0 and AuthExceptionMessage reads position 1.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmServerCertificateException.
    /// </summary>
    [Serializable]
    public class CmServerCertificateException : CmException
    {
        public string AuthExceptionMessage
        {
            get { return (string)mExceptionArgs[1]; }
        }

        public PlasticCertInfo Certificate
        {
            get { return (PlasticCertInfo)mExceptionArgs[0]; }
        }

        public CmServerCertificateException(PlasticCertInfo cert, string msg)
            : base("INVALID_SERVER_CERTIFICATE_ERROR", cert, msg)
        {
        }

        public CmServerCertificateException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
