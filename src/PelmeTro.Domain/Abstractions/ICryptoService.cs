using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Signing and verification with PEM-encoded keys.</summary>
public interface ICryptoService
{
    /// <summary>Sets <see cref="MailboxMessage.Signature"/>; an unreadable key raises CryptographicException.</summary>
    void SignMessage(MailboxMessage message, string privateKey);

    bool VerifyMessage(MailboxMessage message, string publicKey);

    string Sign(string data, string privateKey);

    bool Verify(string data, string signature, string publicKey);
}
