/*
 * Checks a license block by stripping its marker lines and whitespace and Base64-decoding the rest
 * to JSON with a payload d and a Base64 signature s. The signature s is verified over d with RSA,
 * SHA-256 and PKCS#1 padding against the embedded public key. An expiry date in the payload is
 * then compared with the local time. Every failure, including exceptions, comes back as a false
 * result with a message rather than being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NXConverter.Services;

public class LicenseInfo 
{ 
    /// <summary>
    /// Property names are lowercase to match the JSON keys, because deserialization here uses
    /// default case-sensitive matching.
    /// </summary>
    public string email { get; set; } = string.Empty; 
    public string expires_at { get; set; } = string.Empty; 
    public string issued_at { get; set; } = string.Empty; 
    public string order_id { get; set; } = string.Empty; 
}

public class RawLicenseContainer 
{ 
    public LicenseInfo d { get; set; } = new(); 
    public string s { get; set; } = string.Empty; 
}

public static class LicenseManager
{
    private const string PUBLIC_KEY_PEM = @"-----BEGIN PUBLIC KEY-----
MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCPgyJCQqA93jIK9f3tpf+nd2At
qVBUkhitjOoMHiQEbUMuesvup3ACuPg0qIMMEfkScHX2VRtRovx6vxOhKLbk1zrA
/ZbL+5kros0/Yu1nwL8og/zPzAjbY39LkXe+V6NjRkgZs/LKJdbsIecKffcsUXy7
DpgDcfj1P9mnDi3OXwIDAQAB
-----END PUBLIC KEY-----";

    public static (bool IsValid, string StatusMessage, LicenseInfo? Info) ValidateLicense(string? block)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(block)) return (false, "License key is empty.", null);
            
            // Clean Base64
            string base64 = block
                .Replace("--- BEGIN DAT CONVERTER LICENSE ---", "")
                .Replace("--- END DAT CONVERTER LICENSE ---", "")
                .Replace("\n", "").Replace("\r", "").Replace(" ", "").Trim();

            byte[] jsonBytes = Convert.FromBase64String(base64);
            var container = JsonSerializer.Deserialize<RawLicenseContainer>(Encoding.UTF8.GetString(jsonBytes));

            if (container?.d == null || string.IsNullOrEmpty(container.s))
                return (false, "Invalid license format.", null);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(PUBLIC_KEY_PEM);

            // The signature is checked against d serialized again here with default options. That
            // covers only these four properties, in declaration order and without whitespace, so
            // the check passes only if the signed bytes had exactly that form.
            string licenseJson = JsonSerializer.Serialize(container.d);
            byte[] dataBytes = Encoding.UTF8.GetBytes(licenseJson);
            byte[] signature = Convert.FromBase64String(container.s);

            bool isSignatureValid = rsa.VerifyData(dataBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            if (!isSignatureValid) return (false, "Signature verification failed. Key tampered with.", null);

            // An expired license still returns its payload, so a caller can show its details.
            if (DateTime.TryParse(container.d.expires_at, out var expiryDate) && DateTime.Now > expiryDate)
                return (false, $"License expired on {expiryDate:yyyy-MM-dd}.", container.d);

            return (true, "License is valid.", container.d);
        }
        catch (Exception ex) { return (false, "Verification error: " + ex.Message, null); }
    }

    /// <summary>
    /// Reads through LicenseBlob, which is the same stored value as LicenseKey.
    /// </summary>
    public static bool IsLicensed() => ValidateLicense(SettingsManager.Current.LicenseBlob).IsValid;
}
