// Stand-in for the Chaos.NaCl library, which the NuGet registry here does not serve. It holds
// only the member ManifestSync calls and hands the real verification on to BouncyCastle.
namespace Chaos.NaCl
{
    public static class Ed25519
    {
        // True when signature (64 bytes) is a valid Ed25519 signature of message under
        // publicKey (32 bytes).
        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }
}
