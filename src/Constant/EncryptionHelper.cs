/*
 * Fills 32 bytes from a cryptographic random number generator and returns them as 64 uppercase
 * hexadecimal characters with the separators removed.
 */
using System;
using System.Security.Cryptography;

namespace Selvaro.Constant;

public static class EncryptionHelper
{
    public static string GetRandomKey()
    {
        using RandomNumberGenerator rng = RandomNumberGenerator.Create();
        byte[] data = new byte[32]; // 256 bits
        rng.GetBytes(data);
        return BitConverter.ToString(data).Replace("-", "");
    }
}
