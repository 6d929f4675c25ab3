/*
 * An exception that holds the CertificateDetail it was created with. It passes nothing to the base
 * constructor, so its Message is the default one.
 */
using System;
using Server.Entities;

namespace Server.BusinessLogic.Exceptions
{
    public class InvalidCertificateException : Exception
    {
        public InvalidCertificateException(CertificateDetail detail)
        {
            CertificateDetail = detail;
        }

        public CertificateDetail CertificateDetail { get; }
    }
}
