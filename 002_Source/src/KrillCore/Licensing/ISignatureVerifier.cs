/*
 * Declares a check of a signature over data bytes, plus properties for a key name and a flag.
 */
namespace Licensing;

internal interface ISignatureVerifier
{
    string KeyName { get; }

    bool IsTrusted { get; }

    bool Verify(byte[] data, byte[] signature);
}
