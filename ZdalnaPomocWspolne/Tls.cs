/*
 * Makes self-signed RSA certificates, either in memory or kept in a PKCS#12 file. It identifies
 * them by an uppercase hex SHA-256 of the DER bytes, which both sides compare instead of checking
 * a chain.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Zaufanie opieramy na odcisku. Certyfikat jest samopodpisany i wystawiony na stałą
/// nazwę, więc sprawdzanie łańcucha i nazwy niczego by nie weryfikowało.
/// </summary>
public static class Tls
{
    public static X509Certificate2 NowyCertyfikat(string nazwa)
        => X509CertificateLoader.LoadPkcs12(NowyPfx(nazwa), password: null, X509KeyStorageFlags.DefaultKeySet);

    /// <summary>Certyfikat, który sam nosi swój klucz prywatny, w postaci pliku PKCS#12.</summary>
    public static byte[] NowyPfx(string nazwa)
    {
        using var klucz = RSA.Create(2048);
        var req = new CertificateRequest($"CN={nazwa}", klucz, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>Wczytuje certyfikat spod ścieżki, a przy braku tworzy go i zapisuje.</summary>
    public static X509Certificate2 WczytajLubUtworz(string plikPfx, string nazwa)
    {
        // The file is written once and reused, so the fingerprint stays the same across runs; a
        // file that fails to load is not replaced, and the load throws.
        if (!File.Exists(plikPfx))
            File.WriteAllBytes(plikPfx, NowyPfx(nazwa));
        return X509CertificateLoader.LoadPkcs12FromFile(plikPfx, password: null, X509KeyStorageFlags.DefaultKeySet);
    }

    public static string Odcisk(X509Certificate cert)
        => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>Odciski są szesnastkowe; dwukropki, spacje i wielkość liter nie mają znaczenia.</summary>
    public static bool OdciskZgodny(X509Certificate? cert, string? oczekiwany)
        => cert != null && oczekiwany != null
           && Odcisk(cert).Equals(oczekiwany.Replace(":", "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
}
