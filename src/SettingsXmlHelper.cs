/// <summary>
/// Static helpers that write and read RSA keys as XML with Base64 child elements, and encode byte
/// arrays as grouped Base32 or hex text according to ProfileMode. They also protect a table of
/// string pairs: a symmetric key and IV are wrapped with RSA, and the table is encrypted as XML.
/// CreateRsaProvider supplies the RSA object that the key, signing and wrapping helpers take;
/// unwrapping needs the same key pair, including its private part. Two static flags are shared
/// process-wide: UseFallbackProvider steers provider creation, and TraceErrors decides whether file
/// deletion failures are rethrown or traced. Remaining members look up a string in an embedded
/// serialized resource, find an assembly directory, compare byte arrays and compute hashes.
/// </summary>
internal static class SettingsXmlHelper
{
    /// <summary>
    /// When true, DeleteFileIfExists reports failures through TraceMessage instead of rethrowing
    /// them; the flag is shared by every caller in the process.
    /// </summary>
    private static bool traceErrors = true;
    /// <summary>
    /// When true, CreateRsaProvider skips the default-constructed provider and goes straight to the
    /// machine key store, which it attempts only on Windows.
    /// </summary>
    private static bool useFallbackProvider = false;

    private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static bool TraceErrors
    {
        get
        {
            return traceErrors;
        }

        set
        {
            traceErrors = value;
        }
    }

    public static bool UseFallbackProvider
    {
        get
        {
            return useFallbackProvider;
        }

        set
        {
            useFallbackProvider = value;
        }
    }

    /// <summary>
    /// Maps text to a decimal bucket string. A negative hash gives a negative remainder, so
    /// Math.Abs folds the result into zero up to one less than the divisor. Null text hashes as 0,
    /// giving "0".
    /// </summary>
    public static string ComputeBucket(string text)
    {
        int bucket = text == null ? 0 : ComputeHash(text);
        bucket = System.Math.Abs(bucket % IntConstants.ymi(25));
        return bucket.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps every char of text that is not found in characters, in order; for example "ab-cd" with
    /// characters "-" gives "abcd". Null text returns null, and characters must not be null.
    /// </summary>
    public static string StripCharacters(string text, string characters)
    {
        if (text == null)
        {
            return null;
        }

        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (characters.IndexOf(c, 0) < 0)
            {
                stringBuilder.Append(c);
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Reads the current element's text, removes the chars listed by a constant, then decodes
    /// Base64. A FormatException follows if what remains is not valid Base64.
    /// </summary>
    public static byte[] ReadBase64Element(System.Xml.XmlReader xmlReader)
    {
        string text = xmlReader.ReadElementString();
        return System.Convert.FromBase64String(StripCharacters(text, StringConstants.ymc(6434)));
    }

    /// <summary>
    /// Works like ReadBase64Element, but ReadElementString(name) throws XmlException when the
    /// current element has a different name.
    /// </summary>
    public static byte[] ReadBase64NamedElement(System.Xml.XmlReader xmlReader, string name)
    {
        string text = xmlReader.ReadElementString(name);
        return System.Convert.FromBase64String(StripCharacters(text, StringConstants.ymc(6439)));
    }

    public static void WriteBase64Element(System.Xml.XmlWriter xmlWriter, string name, byte[] data)
    {
        xmlWriter.WriteElementString(name, System.Convert.ToBase64String(data));
    }

    /// <summary>
    /// Writes one element named name holding Modulus and Exponent, plus P, Q, DP, DQ, InverseQ and
    /// D when includePrivateParameters is true. ExportParameters(true) throws if the provider holds
    /// only a public key.
    /// </summary>
    public static void WriteRsaKey(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Xml.XmlWriter writer, string name, bool includePrivateParameters)
    {
        System.Security.Cryptography.RSAParameters rSAParameters = rsa.ExportParameters(includePrivateParameters);
        writer.WriteStartElement(name);
        WriteBase64Element(writer, StringConstants.ymc(6456), rSAParameters.Modulus);
        WriteBase64Element(writer, StringConstants.ymc(6448), rSAParameters.Exponent);
        if (includePrivateParameters)
        {
            WriteBase64Element(writer, StringConstants.ymc(6409), rSAParameters.P);
            WriteBase64Element(writer, StringConstants.ymc(6415), rSAParameters.Q);
            WriteBase64Element(writer, StringConstants.ymc(6413), rSAParameters.DP);
            WriteBase64Element(writer, StringConstants.ymc(6428), rSAParameters.DQ);
            WriteBase64Element(writer, StringConstants.ymc(6588), rSAParameters.InverseQ);
            WriteBase64Element(writer, StringConstants.ymc(6376), rSAParameters.D);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Child elements are accepted in any order, and any missing one stays null, so a public-only
    /// key imports with just Modulus and Exponent. ImportParameters runs only after the end tag and
    /// replaces whatever key rsa held.
    /// </summary>
    public static void ReadRsaKey(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Xml.XmlReader xmlReader, string name)
    {
        System.Security.Cryptography.RSAParameters rSAParameters;
        rSAParameters = default(System.Security.Cryptography.RSAParameters);
        xmlReader.ReadStartElement(name);
        while (xmlReader.IsStartElement())
        {
            string text = xmlReader.Name;
            if (text != null && text == StringConstants.ymc(6293))
            {
                rSAParameters.Modulus = ReadBase64Element(xmlReader);
            }
            else if (text != null && text == StringConstants.ymc(8057))
            {
                rSAParameters.Exponent = ReadBase64Element(xmlReader);
            }
            else if (text != null && text == StringConstants.ymc(7967))
            {
                rSAParameters.DP = ReadBase64Element(xmlReader);
            }
            else if (text != null && text == StringConstants.ymc(8166))
            {
                rSAParameters.DQ = ReadBase64Element(xmlReader);
            }
            else if (text != null && text == StringConstants.ymc(8054))
            {
                rSAParameters.InverseQ = ReadBase64Element(xmlReader);
            }
            else if (text != null && text.Length == 1 && text[0] == 'P')
            {
                // P, Q and D are matched by their single letter rather than by a constant name.
                rSAParameters.P = ReadBase64Element(xmlReader);
            }
            else if (text != null && text.Length == 1 && text[0] == 'Q')
            {
                rSAParameters.Q = ReadBase64Element(xmlReader);
            }
            else if (text != null && text.Length == 1 && text[0] == 'D')
            {
                rSAParameters.D = ReadBase64Element(xmlReader);
            }
            else
            {
                // Any unrecognized child element aborts the read, with its name substituted into
                // the message format.
                string format = StringConstants.ymc(8177);
                throw new System.InvalidOperationException(string.Format(format, xmlReader.Name));
            }
        }

        xmlReader.ReadEndElement();
        rsa.ImportParameters(rSAParameters);
    }

    /// <summary>
    /// Inserts a separator before every even index after the first, so five bytes come out as bytes
    /// 0–1, separator, 2–3, separator, 4. Each byte is formatted with a constant format string
    /// under the invariant culture.
    /// </summary>
    public static string FormatHex(byte[] bytes)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0 && i % 2 == 0)
            {
                stringBuilder.Append(StringConstants.ymc(7807));
            }

            stringBuilder.Append(bytes[i].ToString(StringConstants.ymc(7752), System.Globalization.CultureInfo.InvariantCulture));
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Strips the chars listed by a constant, then requires an even count; null input also ends in
    /// FormatException. Each pair of chars becomes one byte, so "0A1B" gives {0x0A, 0x1B}, and
    /// byte.Parse throws on a non-hex pair.
    /// </summary>
    public static byte[] ParseHex(string data)
    {
        string text = StripCharacters(data, StringConstants.ymc(7739));
        if (text == null || text.Length % 2 != 0)
        {
            throw new System.FormatException(StringConstants.ymc(7741));
        }

        byte[] array = new byte[Identity(text.Length / 2)];
        for (int i = 0; i < text.Length; i += 2)
        {
            string s = text.Substring(i, 2);
            array[i / 2] = byte.Parse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        }

        return array;
    }

    /// <summary>
    /// Takes bits five at a time, least significant first, as indices into a constant alphabet
    /// string; bitPosition minus 5 is the count of bits already taken from the current byte. For
    /// the single byte 0xFF, bitPosition 5 takes the low five bits (index 31) and moves to 10. The
    /// top three bits then give index 7, and nothing is merged because it is the last byte.
    /// Overall, n bytes yield ceil(8n/5) chars, so 0xFF gives two.
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        int bitPosition = 5;
        int byteIndex = 0;
        while (byteIndex < data.Length)
        {
            byte b;
            // The five bits cross a byte boundary: this byte's remaining high bits fill the low
            // end, and unless this was the last byte, the next byte's low bits fill the rest.
            if (bitPosition > 8)
            {
                b = (byte)(data[byteIndex++] >> (bitPosition - 5));
                if (byteIndex != data.Length)
                {
                    b = (byte)(((byte)(data[byteIndex] << (16 - bitPosition)) >> 3) | b);
                }

                bitPosition -= 3;
            }
            else if (bitPosition == 8)
            {
                // Exactly the top five bits remain, so the byte is finished without borrowing from
                // the next one.
                b = (byte)(data[byteIndex++] >> 3);
                bitPosition -= 3;
            }
            else
            {
                b = (byte)((byte)(data[byteIndex] << (8 - bitPosition)) >> 3);
                bitPosition += 5;
            }

            stringBuilder.Append(StringConstants.ymc(7912)[b]);
            // Adding one to the length places a dash at every fifth position, so the output reads
            // in groups of four, like XXXX-XXXX-XX.
            int length = stringBuilder.Length + 1;
            if (length > 0 && length % 5 == 0)
            {
                stringBuilder.Append('-');
            }
        }

        // A dash can follow a final full group; it is removed so the output never ends in '-'.
        if (stringBuilder.Length > 0 && stringBuilder[stringBuilder.Length - 1] == '-')
        {
            stringBuilder.Remove(stringBuilder.Length - 1, 1);
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Reverses ToBase32String: separators listed by a constant are stripped, case is folded to
    /// upper, and chars*5/8 bytes are produced. For example, 2 chars give 1 byte and 4 chars give
    /// 2, and the leftover bits of the last char are discarded.
    /// </summary>
    public static byte[] FromBase32String(string data)
    {
        data = StripCharacters(data, StringConstants.ymc(7632));
        data = data.ToUpper();
        int length = data.Length * 5 / 8;
        byte[] array = new byte[length];
        // With two chars, their ten bits are combined directly: indices 31 and 7 give 31 | 7<<5 =
        // 255, which casts to byte 0xFF. This path reads data[0] and data[1], so it relies on at
        // least two chars being present.
        if (data.Length < 3)
        {
            array[0] = (byte)(StringConstants.ymc(7594).IndexOf(data[0]) | StringConstants.ymc(7594).IndexOf(data[1]) << 5);
            return array;
        }

        // Seeds a bit buffer with the first two chars' ten bits; bitsInBuffer starts from a
        // constant, and charIndex resumes at the third char.
        int buffer = StringConstants.ymc(7594).IndexOf(data[0]) | StringConstants.ymc(7594).IndexOf(data[1]) << 5;
        int bitsInBuffer = IntConstants.ymi(23);
        int charIndex = 2;
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = (byte)buffer;
            buffer >>= 8;
            bitsInBuffer -= 8;
            // After each byte is taken off the bottom, five-bit groups are ORed in above the bits
            // still held. This continues until at least eight are buffered or the input runs out.
            for (; bitsInBuffer < 8 && charIndex < data.Length; bitsInBuffer += 5)
            {
                buffer |= StringConstants.ymc(7594).IndexOf(data[charIndex++]) << bitsInBuffer;
            }
        }

        return array;
    }

    /// <summary>
    /// ProfileMode.NewFormat selects grouped Base32 and every other mode uses hex; DecodeText must
    /// be given the same mode to round-trip.
    /// </summary>
    public static string EncodeBytes(byte[] data, ProfileMode mode)
    {
        if (mode == ProfileMode.NewFormat)
        {
            return ToBase32String(data);
        }

        return FormatHex(data);
    }

    public static byte[] DecodeText(string text, ProfileMode mode)
    {
        if (mode == ProfileMode.NewFormat)
        {
            return FromBase32String(text);
        }

        return ParseHex(text);
    }

    /// <summary>
    /// Tries the default construction first unless UseFallbackProvider is set; any exception there
    /// is swallowed and leaves the provider null.
    /// </summary>
    public static System.Security.Cryptography.RSACryptoServiceProvider CreateRsaProvider()
    {
        System.Security.Cryptography.RSACryptoServiceProvider rSACryptoServiceProvider = null;
        if (!UseFallbackProvider)
        {
            try
            {
                rSACryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider(IntConstants.ymi(34));
            }
            catch
            {
            }
        }

        // The fallback uses the machine key store through CspParameters and is attempted only on
        // Windows; elsewhere an InvalidOperationException is thrown. Both paths use the same key
        // size constant.
        if (rSACryptoServiceProvider == null)
        {
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                throw new System.InvalidOperationException(StringConstants.ymc(4146));
            }

            System.Security.Cryptography.CspParameters parameters = new System.Security.Cryptography.CspParameters();
            parameters.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;
            rSACryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider(IntConstants.ymi(34), parameters);
        }

        return rSACryptoServiceProvider;
    }

    /// <summary>
    /// Hashes data with SHA-1 and signs that hash. VerifySha1 repeats the same hash, so both calls
    /// must see identical bytes.
    /// </summary>
    public static byte[] SignSha1(System.Security.Cryptography.RSACryptoServiceProvider rsa, byte[] data)
    {
        System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
        byte[] rgbHash = sha1.ComputeHash(data);
        return rsa.SignHash(rgbHash, null);
    }

    public static bool VerifySha1(System.Security.Cryptography.RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
        byte[] rgbHash = sha1.ComputeHash(data);
        return rsa.VerifyHash(rgbHash, null, signature);
    }

    /// <summary>
    /// Key and IV are each RSA-encrypted separately with PKCS#1 v1.5 padding (fOAEP false), so each
    /// must fit in one RSA block. The layout is a 4-byte length, the encrypted key, a 4-byte length
    /// and the encrypted IV, with lengths in BitConverter's machine byte order. With a 128-byte
    /// modulus the blob is 4+128+4+128 = 264 bytes before Base64.
    /// </summary>
    public static string WrapSymmetricKey(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Security.Cryptography.SymmetricAlgorithm aesAlg)
    {
        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
        byte[] key = rsa.Encrypt(aesAlg.Key, false);
        byte[] iv = rsa.Encrypt(aesAlg.IV, false);
        int keyLength = key.Length;
        memoryStream.Write(System.BitConverter.GetBytes(keyLength), 0, 4);
        memoryStream.Write(key, 0, key.Length);
        int ivLength = iv.Length;
        memoryStream.Write(System.BitConverter.GetBytes(ivLength), 0, 4);
        memoryStream.Write(iv, 0, iv.Length);
        memoryStream.Flush();
        return System.Convert.ToBase64String(memoryStream.ToArray());
    }

    /// <summary>
    /// Reads the WrapSymmetricKey layout back in the same order and decrypts with the private key,
    /// so rsa must hold the pair used to wrap. Key is set before IV on aesAlg.
    /// </summary>
    public static void UnwrapSymmetricKey(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Security.Cryptography.SymmetricAlgorithm aesAlg, string data)
    {
        byte[] wrapped = System.Convert.FromBase64String(data);
        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(wrapped);
        byte[] lengthBytes = new byte[4];
        memoryStream.Read(lengthBytes, 0, 4);
        int keyLength = System.BitConverter.ToInt32(lengthBytes, 0);
        byte[] encryptedKey = new byte[keyLength];
        memoryStream.Read(encryptedKey, 0, keyLength);
        memoryStream.Read(lengthBytes, 0, 4);
        int ivLength = System.BitConverter.ToInt32(lengthBytes, 0);
        byte[] encryptedIv = new byte[ivLength];
        memoryStream.Read(encryptedIv, 0, encryptedIv.Length);
        aesAlg.Key = rsa.Decrypt(encryptedKey, false);
        aesAlg.IV = rsa.Decrypt(encryptedIv, false);
    }

    /// <summary>
    /// Each entry becomes a child element named by the key's ToString, with the value's ToString as
    /// text, inside a constant root element. Hashtable order is not defined, so element order can
    /// vary between calls.
    /// </summary>
    public static byte[] SerializeEncryptedTable(System.Security.Cryptography.SymmetricAlgorithm aesAlg, System.Collections.Hashtable secrets)
    {
        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
        System.Security.Cryptography.CryptoStream target = new System.Security.Cryptography.CryptoStream(memoryStream, aesAlg.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(target, System.Text.Encoding.UTF8);
        xmlTextWriter.WriteStartElement(StringConstants.ymc(4334));
        System.Collections.IDictionaryEnumerator enumerator = secrets.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                System.Collections.DictionaryEntry dictionaryEntry = (System.Collections.DictionaryEntry)enumerator.Current;
                xmlTextWriter.WriteElementString(dictionaryEntry.Key.ToString(), dictionaryEntry.Value.ToString());
            }
        }
        finally
        {
            if (enumerator is System.IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        xmlTextWriter.WriteEndElement();
        // Both writers are closed before ToArray so the CryptoStream writes its final padded
        // block; reading earlier would return truncated ciphertext.
        xmlTextWriter.Close();
        target.Close();
        memoryStream.Flush();
        return memoryStream.ToArray();
    }

    /// <summary>
    /// aesAlg must carry the Key and IV used to encrypt, for example as restored by
    /// UnwrapSymmetricKey. DTDs are refused; each child element's name becomes a key and its text
    /// the value, and a repeated name keeps the last value.
    /// </summary>
    public static System.Collections.Hashtable DeserializeEncryptedTable(System.Security.Cryptography.SymmetricAlgorithm aesAlg, byte[] data)
    {
        System.Collections.Hashtable secrets = new System.Collections.Hashtable();
        using (System.IO.MemoryStream input = new System.IO.MemoryStream(data))
        {
            using (System.Security.Cryptography.CryptoStream target = new System.Security.Cryptography.CryptoStream(input, aesAlg.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read))
            {
                using (System.Xml.XmlTextReader xmlTextReader = new System.Xml.XmlTextReader(target, System.Xml.XmlNodeType.Element, null))
                {
                    xmlTextReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                    xmlTextReader.ReadStartElement(StringConstants.ymc(4321));
                    while (xmlTextReader.IsStartElement())
                    {
                        secrets[xmlTextReader.Name] = xmlTextReader.ReadElementString();
                    }

                    xmlTextReader.ReadEndElement();
                }
            }
        }

        return secrets;
    }

    /// <summary>
    /// Each call creates a fresh transform from aesAlg's current Key and IV and encrypts the UTF-8
    /// bytes in one TransformFinalBlock. DecryptString reverses this under the same Key and IV.
    /// </summary>
    public static byte[] EncryptString(System.Security.Cryptography.SymmetricAlgorithm aesAlg, string data)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
        return aesAlg.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
    }

    public static string DecryptString(System.Security.Cryptography.SymmetricAlgorithm aesAlg, byte[] data)
    {
        byte[] bytes = aesAlg.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Looks for a resource named by the assembly name plus one of two constant suffixes, trying
    /// the second only when the first is absent. The stream must deserialize to an object array
    /// whose element at index 1 is a Hashtable; otherwise the result is null.
    /// </summary>
    [System.ObsoleteAttribute("BinaryFormatter is obsolete on .net 5")]
    internal static string FindEmbeddedResourceValue(System.Reflection.Assembly assembly, System.Type type)
    {
        string found = null;
        string name = assembly.GetName().Name;
        string path = name + StringConstants.ymc(4344);
        System.IO.Stream stream = assembly.GetManifestResourceStream(path);
        if (stream == null)
        {
            path = name + StringConstants.ymc(4298);
            stream = assembly.GetManifestResourceStream(path);
        }

        if (stream != null)
        {
            System.Runtime.Serialization.IFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            object[] binaryFormatterResult = binaryFormatter.Deserialize(stream) as object[];
            if (binaryFormatterResult != null)
            {
                System.Collections.Hashtable hashtable = binaryFormatterResult[1] as System.Collections.Hashtable;
                if (hashtable != null)
                {
                    System.Collections.IDictionaryEnumerator enumerator = hashtable.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            System.Collections.DictionaryEntry item = (System.Collections.DictionaryEntry)enumerator.Current;
                            string key = item.Key as string;
                            if (key != null)
                            {
                                key = key.Trim();
                                // Keys are trimmed and must start with the type's full name.
                                // Because Hashtable order is undefined, which match wins is not
                                // fixed when several keys share that prefix.
                                if (key.IndexOf(type.FullName) == 0)
                                {
                                    found = item.Value as string;
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (enumerator is System.IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }

            stream.Close();
        }

        return found;
    }

    /// <summary>
    /// Exceptions from the existence check or the delete are rethrown when TraceErrors is false.
    /// Otherwise they become a trace message and the call returns normally.
    /// </summary>
    internal static void DeleteFileIfExists(string fileName)
    {
        try
        {
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
            }
        }
        catch (System.Exception ex)
        {
            if (!TraceErrors)
            {
                throw;
            }

            string message = string.Format(ResourceMessages.wpc, ex.Message, fileName);
            TraceMessage(ResourceMessages.wpd, message);
        }
    }

    internal static void TraceMessage(string category, string msg)
    {
        // Writes only when the process is not user-interactive, such as a service; in interactive
        // processes the message is dropped.
        if (!System.Environment.UserInteractive)
        {
            System.Diagnostics.Trace.WriteLine(category + StringConstants.ymc(4292) + msg);
        }
    }

    /// <summary>
    /// Prefers the path reported by a type resolution service from the license context. If that is
    /// unavailable or yields null, it falls back to the type's assembly location, or to the app
    /// base directory when type is null.
    /// </summary>
    internal static string GetAssemblyDirectory(System.ComponentModel.LicenseContext context, System.Type type)
    {
        string text = null;
        if (context != null && type != null)
        {
            System.ComponentModel.Design.ITypeResolutionService typeResolutionService = (System.ComponentModel.Design.ITypeResolutionService)context.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService));
            if (typeResolutionService != null)
            {
                text = typeResolutionService.GetPathOfAssembly(type.Assembly.GetName());
                text = System.IO.Path.GetDirectoryName(text);
            }
        }

        if (text == null)
        {
            if (type == null)
            {
                text = System.AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                text = System.IO.Path.GetDirectoryName(type.Assembly.Location);
            }
        }

        return text;
    }

    internal static int Identity(int dataLength)
    {
        return dataLength;
    }

    /// <summary>
    /// The same reference, including both null, counts as equal; a single null or a length
    /// difference is unequal. Otherwise the loop stops at the first differing byte.
    /// </summary>
    internal static bool ArraysEqual(byte[] b1, byte[] b2)
    {
        if (b1 == b2)
        {
            return true;
        }

        if (b1 == null || b2 == null)
        {
            return false;
        }

        if (b1.Length != b2.Length)
        {
            return false;
        }

        for (int i = 0; i < b1.Length; i++)
        {
            if (b1[i] != b2[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each step computes hash*33 XOR byte, since addition binds before XOR, starting from a
    /// constant seed and wrapping on overflow in the default unchecked context. The remainder keeps
    /// the sign of hash, and the ushort cast wraps a negative remainder, so -3 becomes 65533.
    /// </summary>
    internal static ushort ComputeChecksum(byte[] data)
    {
        int hash = IntConstants.ymi(35);
        for (int i = 0; i < data.Length; i++)
        {
            int value = data[i];
            hash = (hash << 5) + hash ^ value;
        }

        hash %= IntConstants.ymi(10);
        return (ushort)hash;
    }

    /// <summary>
    /// Applies the same mixing as ComputeChecksum over UTF-16 chars but skips the remainder;
    /// ComputeBucket reduces the result.
    /// </summary>
    private static int ComputeHash(string text)
    {
        int hash = IntConstants.ymi(35);
        for (int i = 0; i < text.Length; i++)
        {
            int value = text[i];
            hash = (hash << 5) + hash ^ value;
        }

        return hash;
    }

    /// <summary>
    /// Parses xml, rewrites it indented, then splits the text at any of three constant separator
    /// strings. LoadXml throws XmlException on malformed input.
    /// </summary>
    private static string[] FormatXmlLines(string xml)
    {
        string[] array = new string[3] { StringConstants.ymc(4315), StringConstants.ymc(4318), StringConstants.ymc(4316) };
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(stringWriter);
        System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
        xmlDocument.LoadXml(xml);
        xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
        xmlDocument.WriteTo(xmlTextWriter);
        return stringWriter.ToString().Split(array, System.StringSplitOptions.None);
    }
}
