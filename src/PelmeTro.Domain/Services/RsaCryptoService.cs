/*
 * Signs and verifies mailbox messages with RSA over a pipe-joined text built from a fixed set of
 * message fields. SignMessage stores a Base64 signature on the message, and VerifyMessage rebuilds
 * the same text and checks it against a public PEM key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Services;

/// <summary>
/// RSA (SHA-256, PKCS#1) signatures over PEM keys. A message is signed over the fields that
/// both the sender's copy and the receiver's rebuilt copy carry.
/// </summary>
public sealed class RsaCryptoService : ICryptoService
{
    public void SignMessage(MailboxMessage message, string privateKey)
        => message.Signature = Sign(MessageData(message), privateKey);

    /// <summary>
    /// A missing or empty signature fails at once without loading the key.
    /// </summary>
    public bool VerifyMessage(MailboxMessage message, string publicKey)
        => !string.IsNullOrEmpty(message.Signature) && Verify(MessageData(message), message.Signature, publicKey);

    public string Sign(string data, string privateKey)
    {
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(privateKey);
        }
        catch (ArgumentException ex)
        {
            // A malformed PEM surfaces as CryptographicException, so signing reports one exception
            // type.
            throw new CryptographicException("The private key cannot be read.", ex);
        }

        var signature = rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// A bad PEM, a non-Base64 signature or a crypto failure all give false instead of throwing.
    /// </summary>
    public bool Verify(string data, string signature, string publicKey)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Field order, separator and formats must match on both sides; SentAt is turned into UTC
    /// round-trip text so that equal instants give equal text across time zones, and changing any
    /// field or format here invalidates existing signatures.
    /// </summary>
    private static string MessageData(MailboxMessage m) => string.Join('|',
        m.ConversationId.ToString(),
        m.PartnerAgentUrl,
        m.Direction.ToString(),
        m.Content,
        m.SentAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        m.Type);
}
