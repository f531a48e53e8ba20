/*
 * Checks that a file was signed with the key embedded in the assembly. It loads the PEM public key
 * resource, reads the data bytes and a Base64 signature file, and verifies an RSA PKCS#1 v1.5
 * signature over SHA-256. A mismatch returns false. A missing resource, an unreadable file or bad
 * Base64 is logged and rethrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace GarriTix.Agent.Syst.Services;

public sealed class CheckSig
{
    private readonly ILogger<CheckSig> _log;

    public CheckSig(ILogger<CheckSig> log)
    {
        _log = log;
    }

    public bool VerifyDetachedSignatureFromBase64(string dataPath, string signaturePath)
    {
        try
        {
            string pubPem;
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream? resStream = assembly.GetManifestResourceStream("GarriTix.Agent.Syst.Asset.manifest-public.pem"))
            {
                if (resStream == null)
                {
                    throw new Exception("Resource 'manifest-public.pem' not found");
                }

                using var reader = new StreamReader(resStream);
                pubPem = reader.ReadToEnd();
            }

            var data = File.ReadAllBytes(dataPath);
            // Line breaks and surrounding whitespace are removed, so a Base64 signature wrapped
            // over several lines still decodes.
            var signatureBase64 = File.ReadAllText(signaturePath, Encoding.UTF8).Replace("\r", "").Replace("\n", "").Trim();
            var sigBytes = Convert.FromBase64String(signatureBase64);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(pubPem);

            return rsa.VerifyData(data, sigBytes,
                                  HashAlgorithmName.SHA256,
                                  RSASignaturePadding.Pkcs1);
        }
        catch(Exception ex)
        {
            _log.LogError(ex, "[VerifyDetachedSignatureFromBase64] Error while sig verfication");
            // Rethrowing lets callers tell a failed check apart from a signature that simply does
            // not match.
            throw;
        }

    }
}
