#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

/// <summary>
/// Class providing case insensitive hex string decoding routines.
/// </summary>
internal static class HexStringConverter
{
    /// <summary>
    /// Hex encoding translation dictionary. TKeys are chars, values are 1-byte integers giving the value of the hex digit represented by the char.
    /// </summary>
    private static readonly Dictionary<char, byte> encoding = @"0123456789ABCDEF".Select((c, i) => new { Char = c, Value = (byte)i })
                                                                               .ToDictionary(entry => entry.Char, 
                                                                                             entry => entry.Value);

    /// <summary>
    /// Converts hex string to a byte array.
    /// </summary>
    /// <param name="hex">Hex string to convert.</param>
    /// <returns>Null if argument is null, byte array otherwise.</returns>
    /// <exception cref="ArgumentException">Thrown when string contains invalid characters.</exception>
    public static byte[]? ToBytes(string? hex)
    {
        // A null string passes through as null rather than throwing. An empty string yields an
        // empty array.
        if (hex is null)
        {
            return null;
        }

        byte[] bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)((GetByteValueFor(hex[2 * i]) << 4) | GetByteValueFor(hex[2 * i + 1]));
        }

        return bytes;
    }

    /// <summary>
    /// Given a character, returns its hex value.
    /// </summary>
    /// <param name="hexChar">Hex char to represent in bytes.</param>
    /// <returns>Byte value representing provided istance of a char.</returns>
    /// <exception cref="ArgumentException">Thrown when string contains invalid characters.</exception>
    private static byte GetByteValueFor(char hexChar)
    {
        // The dictionary holds only the upper-case digits 0-9 and A-F, so upper-casing first lets
        // a-f match as well. Any other character, including whitespace or a 0x prefix, throws.
        if (!encoding.TryGetValue(char.ToUpper(hexChar), out byte value))
        {
            // The exception carries the offending character so the caller can report it.
            throw new ArgumentException($"A non-hex value ({hexChar}) may not be passed in {nameof(hexChar)}.", nameof(hexChar));
        }
            
        return value;
    }
}
