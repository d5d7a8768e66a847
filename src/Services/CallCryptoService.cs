/*
 * Derives separate AES-256-GCM keys and nonce prefixes for each direction of a call from a shared
 * call key and call ID, and seals and opens audio frames with them. CreateContext runs HKDF-SHA256
 * twice, with the call ID as salt and a role label as info. Encrypt and Decrypt build a 12-byte
 * nonce from the 4-byte prefix and the frame sequence. They bind the sequence, timestamp, duration
 * and codec as associated data, so a frame whose header fields were changed fails authentication.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Obrilia.Services;

public sealed class CallCryptoService
{
    private const int AesKeySize = 32;
    private const int NoncePrefixSize = 4;
    private const int GcmNonceSize = 12;
    private const int GcmTagSize = 16;

    public CallCryptoContext CreateContext(string callKey, string callId, bool isIncomingCall)
    {
        var ikm = Encoding.UTF8.GetBytes(callKey);
        var salt = Encoding.UTF8.GetBytes(callId);

        var calleeSendLabel = Encoding.UTF8.GetBytes("obrilia-audio-callee-send");
        var callerSendLabel = Encoding.UTF8.GetBytes("obrilia-audio-caller-send");

        // Swapping the labels by role makes the caller's send material equal the callee's receive
        // material and vice versa, as long as both sides use the same key and call ID.
        var send = DeriveMaterial(ikm, salt, isIncomingCall ? calleeSendLabel : callerSendLabel);
        var receive = DeriveMaterial(ikm, salt, isIncomingCall ? callerSendLabel : calleeSendLabel);
        return new CallCryptoContext(send, receive);
    }

    public byte[] Encrypt(CallCryptoDirectionMaterial material, uint sequence, uint timestamp, int durationMs, string codec, ReadOnlySpan<byte> plainBytes)
    {
        // The nonce is unique only while a sequence value is never reused with the same material.
        var nonce = BuildNonce(material.NoncePrefix, sequence);
        var aad = BuildAad(sequence, timestamp, durationMs, codec);
        var encrypted = new byte[plainBytes.Length];
        var tag = new byte[GcmTagSize];

        using var aesGcm = new AesGcm(material.Key, GcmTagSize);
        aesGcm.Encrypt(nonce, plainBytes, encrypted, tag, aad);

        // The output is ciphertext followed by the 16-byte tag, so a 640-byte frame becomes 656
        // bytes; Decrypt splits input using the same layout.
        var combined = new byte[encrypted.Length + tag.Length];
        Buffer.BlockCopy(encrypted, 0, combined, 0, encrypted.Length);
        Buffer.BlockCopy(tag, 0, combined, encrypted.Length, tag.Length);
        return combined;
    }

    public byte[] Decrypt(CallCryptoDirectionMaterial material, uint sequence, uint timestamp, int durationMs, string codec, ReadOnlySpan<byte> encryptedBytes)
    {
        // An input of exactly 16 bytes is treated as a tag alone and decrypts to an empty frame.
        if (encryptedBytes.Length < GcmTagSize)
        {
            throw new CryptographicException("Encrypted payload is too small.");
        }

        var nonce = BuildNonce(material.NoncePrefix, sequence);
        var aad = BuildAad(sequence, timestamp, durationMs, codec);
        var cipherLength = encryptedBytes.Length - GcmTagSize;
        var cipherBytes = new byte[cipherLength];
        var tagBytes = new byte[GcmTagSize];
        encryptedBytes[..cipherLength].CopyTo(cipherBytes);
        encryptedBytes[cipherLength..].CopyTo(tagBytes);
        var plainBytes = new byte[cipherLength];

        using var aesGcm = new AesGcm(material.Key, GcmTagSize);
        // Throws a CryptographicException when the key, nonce, associated data or tag does not
        // match.
        aesGcm.Decrypt(nonce, cipherBytes, tagBytes, plainBytes, aad);
        return plainBytes;
    }

    private static CallCryptoDirectionMaterial DeriveMaterial(byte[] ikm, byte[] salt, byte[] label)
    {
        // Produces 36 bytes in two HMAC rounds: 32 bytes for the key, then 4 bytes from the second
        // block for the nonce prefix.
        var derived = HkdfSha256(ikm, salt, label, AesKeySize + NoncePrefixSize);
        return new CallCryptoDirectionMaterial(
            derived.Take(AesKeySize).ToArray(),
            derived.Skip(AesKeySize).Take(NoncePrefixSize).ToArray());
    }

    private static byte[] BuildNonce(byte[] prefix, uint sequence)
    {
        var nonce = new byte[GcmNonceSize];
        Buffer.BlockCopy(prefix, 0, nonce, 0, prefix.Length);
        // Writes the sequence as 8 big-endian bytes into positions 4 to 11. Because the value is a
        // uint, the first four of those bytes are always zero, so sequence 1 yields the prefix
        // followed by 00 00 00 00 00 00 00 01.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(NoncePrefixSize), sequence);
        return nonce;
    }

    private static byte[] BuildAad(uint sequence, uint timestamp, int durationMs, string codec)
        => Encoding.UTF8.GetBytes($"{sequence}:{timestamp}:{durationMs}:{codec}");

    private static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int outputLength)
    {
        using var hmac = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt);
        var prk = hmac.ComputeHash(ikm);

        var okm = new byte[outputLength];
        byte[] previous = [];
        var copied = 0;
        byte counter = 1;

        // This is the HKDF expand step: each block is HMAC(prk, previous block, info, counter),
        // and the blocks are concatenated until outputLength bytes are filled.
        while (copied < outputLength)
        {
            using var round = new HMACSHA256(prk);
            var input = new byte[previous.Length + info.Length + 1];
            Buffer.BlockCopy(previous, 0, input, 0, previous.Length);
            Buffer.BlockCopy(info, 0, input, previous.Length, info.Length);
            input[^1] = counter++;

            previous = round.ComputeHash(input);
            // The last block is truncated, so for 36 bytes the first round copies 32 bytes and the
            // second copies 4.
            var blockBytes = Math.Min(previous.Length, outputLength - copied);
            Buffer.BlockCopy(previous, 0, okm, copied, blockBytes);
            copied += blockBytes;
        }

        return okm;
    }
}
