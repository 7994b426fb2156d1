using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// SCEP (RFC 8894) server. It accepts a PKCSReq, which must carry a challenge
/// password, or a RenewalReq, which must be signed by a certificate of this CA.
/// It answers with a CA-signed CertRep. On success, the CertRep envelopes the
/// issued certificate to the requester as a certs-only PKCS#7. Attribute parsing
/// uses <see cref="System.Formats.Asn1"/>.
/// </summary>
public static class ScepServer
{
    private const string Prefix = "2.16.840.1.113733.1.9.";
    public const string MessageTypeOid = Prefix + "2";
    public const string PkiStatusOid = Prefix + "3";
    public const string FailInfoOid = Prefix + "4";
    public const string SenderNonceOid = Prefix + "5";
    public const string RecipientNonceOid = Prefix + "6";
    public const string TransactionIdOid = Prefix + "7";
    private const string ChallengePasswordOid = "1.2.840.113549.1.9.7";

    public const string Capabilities =
        "POSTPKIOperation\nSHA-256\nSHA-512\nAES\nSCEPStandard\nRenewal\n";

    /// <summary>Handles one SCEP message. The challenge password is checked on its own.</summary>
    public static Task<Outcome> HandleAsync(byte[] request, X509Certificate2 ca,
        Func<string, bool> challengeOk, Func<string, Task<X509Certificate2>> issue)
        => HandleAsync(request, ca, (p, _, _) => Task.FromResult(challengeOk(p)), issue);

    /// <summary>Handles one SCEP message. For a PKCSReq, the decrypted CSR's
    /// <c>challengePassword</c> is checked together with the transactionId and the
    /// CSR before anything is issued. A RenewalReq must instead be signed by a
    /// certificate issued by this CA.</summary>
    public static async Task<Outcome> HandleAsync(byte[] request, X509Certificate2 ca,
        Func<string, string, byte[], Task<bool>> challengeOk,
        Func<string, Task<X509Certificate2>> issue)
    {
        var outer = new SignedCms();
        outer.Decode(request);
        outer.CheckSignature(verifySignatureOnly: true);
        var signer = outer.SignerInfos[0];
        var requester = signer.Certificate ?? throw new CryptographicException("SCEP: imzalayan sertifika yok / no signer certificate.");
        var messageType = Text(signer, MessageTypeOid);
        var transactionId = Text(signer, TransactionIdOid) ?? "";
        var senderNonce = Octets(signer, SenderNonceOid) ?? [];

        if (messageType is not ("19" or "17"))
            return Error("Desteklenmeyen mesaj türü / unsupported messageType " + messageType);

        var envelope = new EnvelopedCms();
        envelope.Decode(outer.ContentInfo.Content);
        envelope.Decrypt(envelope.RecipientInfos[0], [ca]);
        var csrDer = envelope.ContentInfo.Content;

        // challenge verified before any key is issued
        if (messageType == "19" && !await challengeOk(ChallengePassword(csrDer) ?? "", transactionId, csrDer))
            return Error("Geçersiz challenge şifresi / invalid challenge password");
        // renewal must be signed by a certificate issued by this CA
        if (messageType == "17" && !IssuedBy(requester, ca))
            return Error("Yenileme isteği bu CA'nın sertifikasıyla imzalanmamış / renewal not signed by a certificate of this CA");

        var csrPem = new string(PemEncoding.Write("CERTIFICATE REQUEST", csrDer));
        var issued = await issue(csrPem);
        var chain = new X509Certificate2Collection(new X509Certificate2(issued.RawData)).Export(X509ContentType.Pkcs7)!;
        var rep = CertRep(ca, requester, transactionId, senderNonce, "0", null, chain);
        return new(rep, issued, transactionId, null);

        Outcome Error(string why)
            => new(CertRep(ca, requester, transactionId, senderNonce, "2", "2", null), null, transactionId, why);
    }

    /// <summary>Extracts the CSR challengePassword (PKCS#9, OID 1.2.840.113549.1.9.7).</summary>
    public static string? ChallengePassword(byte[] csrDer)
    {
        var csr = CertificateRequest.LoadSigningRequest(csrDer, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.SkipSignatureValidation);
        var attr = csr.OtherRequestAttributes.FirstOrDefault(a => a.Oid?.Value == ChallengePasswordOid);
        return attr == null ? null : ReadString(attr.RawData);
    }

    private static bool IssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        if (!cert.IssuerName.RawData.AsSpan().SequenceEqual(ca.SubjectName.RawData)) return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    /// <summary>Builds a SCEP CertRep. With a payload, the payload is put in an
    /// AES-256 envelopedData to the requester and signed by the CA with SHA-256.
    /// Without one, the failure form from <see cref="FailureRep"/> is built.</summary>
    public static byte[] CertRep(X509Certificate2 ca, X509Certificate2 recipient, string transactionId,
        byte[] recipientNonce, string status, string? failInfo, byte[]? payload)
    {
        if (payload == null)
            return FailureRep(ca, transactionId, recipientNonce, status, failInfo ?? "2");
        var enveloped = new EnvelopedCms(new ContentInfo(payload), new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
        enveloped.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipient));

        var outer = new SignedCms(new ContentInfo(enveloped.Encode()));
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ca)
        {
            DigestAlgorithm = new("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        signer.SignedAttributes.Add(Printable(MessageTypeOid, "3"));
        signer.SignedAttributes.Add(Printable(PkiStatusOid, status));
        if (failInfo != null)
            signer.SignedAttributes.Add(Printable(FailInfoOid, failInfo));
        signer.SignedAttributes.Add(Printable(TransactionIdOid, transactionId));
        signer.SignedAttributes.Add(OctetString(RecipientNonceOid, recipientNonce)); // echo the requester's senderNonce
        signer.SignedAttributes.Add(OctetString(SenderNonceOid, RandomNumberGenerator.GetBytes(16)));
        outer.ComputeSignature(signer);
        return outer.Encode();
    }

    /// <summary>Failure CertRep. This is a SignedData without content, signed by the
    /// CA with RSA/SHA-256 and identified by IssuerAndSerialNumber. Its signed
    /// attributes carry pkiStatus, failInfo, transactionId, the echoed
    /// recipientNonce and a fresh senderNonce. Nothing is enveloped to the
    /// requester.</summary>
    private static byte[] FailureRep(X509Certificate2 ca, string transactionId,
        byte[] recipientNonce, string status, string failInfo)
    {
        // contentType and messageDigest (of zero-length content), then the SCEP attributes
        var attrs = new (string, byte[])[]
        {
            ("1.2.840.113549.1.9.3", Der(w => w.WriteObjectIdentifier("1.2.840.113549.1.7.1"))),
            ("1.2.840.113549.1.9.4", Der(w => w.WriteOctetString(SHA256.HashData([])))),
            (MessageTypeOid, Printable(MessageTypeOid, "3").RawData),
            (PkiStatusOid, Printable(PkiStatusOid, status).RawData),
            (FailInfoOid, Printable(FailInfoOid, failInfo).RawData),
            (TransactionIdOid, Printable(TransactionIdOid, transactionId).RawData),
            (RecipientNonceOid, OctetString(RecipientNonceOid, recipientNonce).RawData),
            (SenderNonceOid, OctetString(SenderNonceOid, RandomNumberGenerator.GetBytes(16)).RawData)
        };
        void WriteAttrs(AsnWriter w, Asn1Tag? tag = null)
        {
            using var set = w.PushSetOf(tag);
            foreach (var (oid, value) in attrs)
            {
                using var item = w.PushSequence();
                w.WriteObjectIdentifier(oid);
                using var one = w.PushSetOf();
                w.WriteEncodedValue(value);
            }
        }
        // The signature covers the attributes as a DER SET OF (sorted by the DER writer).
        var attrDer = new AsnWriter(AsnEncodingRules.DER);
        WriteAttrs(attrDer);
        using var key = ca.GetRSAPrivateKey() ?? throw new CryptographicException("CA RSA anahtarı yok / CA has no RSA key.");
        var signature = key.SignData(attrDer.Encode(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // signedData over absent data content, CA certificate attached
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence()) // ContentInfo ::= SEQUENCE { contentType, signedData }
        {
            w.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true))) // [0] EXPLICIT SignedData
            {
                using (w.PushSequence()) // SignedData
                {
                    w.WriteInteger(1);
                    using (w.PushSetOf()) { using (w.PushSequence()) w.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1"); }
                    using (w.PushSequence()) // EncapsulatedContentInfo without content
                        w.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                    using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                        w.WriteEncodedValue(ca.RawData);
                    using (w.PushSetOf()) // signerInfos
                    {
                        using (w.PushSequence()) // SignerInfo, IssuerAndSerialNumber (not SubjectKeyIdentifier!)
                        {
                            w.WriteInteger(1);
                            using (w.PushSequence()) // IssuerAndSerialNumber
                            {
                                w.WriteEncodedValue(ca.IssuerName.RawData);
                                w.WriteIntegerUnsigned(ca.SerialNumberBytes.Span);
                            }
                            using (w.PushSequence()) { w.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1"); }
                            WriteAttrs(w, new Asn1Tag(TagClass.ContextSpecific, 0, true)); // signedAttrs
                            using (w.PushSequence()) // signatureAlgorithm
                            {
                                w.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                                w.WriteNull();
                            }
                            w.WriteOctetString(signature);
                        }
                    }
                }
            }
        }
        return w.Encode();
    }

    private static byte[] Der(Action<AsnWriter> write)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        write(w);
        return w.Encode();
    }

    public static AsnEncodedData Printable(string oid, string value)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteCharacterString(UniversalTagNumber.PrintableString, value);
        return new(oid, w.Encode());
    }

    public static AsnEncodedData OctetString(string oid, byte[] value)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteOctetString(value);
        return new(oid, w.Encode());
    }

    /// <summary>Reads the first value of a signed attribute as text. The value is
    /// read with BER rules, so the attribute bytes are accepted as the requester
    /// encoded them.</summary>
    public static string? Text(SignerInfo signer, string oid)
    {
        foreach (var attr in signer.SignedAttributes)
            if (attr.Oid.Value == oid && attr.Values.Count > 0)
                return ReadString(attr.Values[0].RawData);
        return null;
    }

    public static byte[]? Octets(SignerInfo signer, string oid)
    {
        foreach (var attr in signer.SignedAttributes)
            if (attr.Oid.Value == oid && attr.Values.Count > 0)
                return new AsnReader(attr.Values[0].RawData, AsnEncodingRules.BER).ReadOctetString();
        return null;
    }

    /// <summary>Decodes a UTF8String, PrintableString, T61String, IA5String or
    /// BMPString into .NET text. The tag selects the charset. Any other tag
    /// gives null.</summary>
    private static string? ReadString(byte[] der)
    {
        var reader = new AsnReader(der, AsnEncodingRules.BER);
        var tag = reader.PeekTag();
        if (tag.TagClass != TagClass.Universal) return null;
        return tag.TagValue switch
        {
            (int)UniversalTagNumber.UTF8String => reader.ReadCharacterString(UniversalTagNumber.UTF8String),
            (int)UniversalTagNumber.PrintableString => reader.ReadCharacterString(UniversalTagNumber.PrintableString),
            (int)UniversalTagNumber.T61String => reader.ReadCharacterString(UniversalTagNumber.T61String),
            (int)UniversalTagNumber.IA5String => reader.ReadCharacterString(UniversalTagNumber.IA5String),
            (int)UniversalTagNumber.BMPString => reader.ReadCharacterString(UniversalTagNumber.BMPString),
            _ => null
        };
    }

    /// <summary><c>Error</c> is null when issuance succeeded; otherwise it holds the failure reason.</summary>
    public sealed record Outcome(byte[] Response, X509Certificate2? Issued, string TransactionId, string? Error);
}
