/*
 * Finds a certificate in a Windows certificate store by enum value. GetCertificate maps the enum
 * to a subject, store name and store location. It then loads that store's valid certificates
 * carrying the QvCertExtensionOid extension and returns the first whose subject matches exactly. A
 * missing match, or a match without a private key, throws CertificateDoesNotExistException.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Garvovex.ServiceUtils.Security.Cryptography;
using Garvovex.ServiceUtils.Security.Exceptions;

namespace Garvovex.ServiceUtils.Security.Certificates;

public static class X509Helper
{
    public static X509Certificate2 GetCertificate(GarvovexCertificate garvovexCertificate)
    {
        string certificateIdentifier;
        StoreName storeName;
        StoreLocation storeLocation;
    
        X509Certificate2? foundCertificate = null;
    
        switch (garvovexCertificate)
        {
            case GarvovexCertificate.GarvovexServiceCluster:
                certificateIdentifier = X509Constants.GarvovexServiceClusterSubject;
                storeName = StoreName.My;
                storeLocation = StoreLocation.LocalMachine;
                break;
            default:
                // Only the GarvovexServiceCluster value is mapped; any other enum value throws
                // before the store is opened.
                throw new ArgumentOutOfRangeException(nameof(garvovexCertificate), garvovexCertificate, "No Such Certificate.");
        }
    
        X509Certificate2Collection storeCertificates = GetX509Certificate2Collection(storeName, storeLocation);
    
        foreach (X509Certificate2 cert in storeCertificates)
        {
            // Ordinal, case-sensitive comparison of the full subject name; the first match in
            // collection order is taken.
            if (cert.Subject.Equals(certificateIdentifier))
            {
                foundCertificate = cert;
                break;
            }
        }
    
        // The message tells apart a missing certificate from one found without a private key.
        if (foundCertificate is null || !foundCertificate.HasPrivateKey)
        {
            throw new CertificateDoesNotExistException(foundCertificate is null 
                ? "GarvovexServiceCluster certificate does not exist." 
                : "Bad GarvovexServiceCluster certificate.");
        }
    
        return foundCertificate;
    }

    private static X509Certificate2Collection GetX509Certificate2Collection(StoreName storeName, StoreLocation storeLocation)
    {

        using X509Store store = new X509Store(storeName, storeLocation, OpenFlags.OpenExistingOnly);
    
        // The final true keeps only certificates that pass validation, so an expired or untrusted
        // one is left out.
        return store.Certificates.Find(
            X509FindType.FindByExtension,
            X509Constants.QvCertExtensionOid,
            true);
    }
}
