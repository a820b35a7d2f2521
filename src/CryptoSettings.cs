/*
 * Holds a named profile whose level, flags, mode, RSA provider and lazily loaded public and
 * private key bytes are read from and written to XML. Changing the description or the level clears
 * both key arrays, and the key getters then call KeyLoader.LoadKeys to fill them again on next
 * read. LoadFromXml parses an element fragment and hands it to ReadXml, while SaveToXml wraps
 * WriteXml around a string buffer. ReadXml stores values straight into fields, so it skips the
 * range check in the Level setter and the provider reset in the Description setter.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class CryptoSettings
{
    private string displayName;
    private string description;
    private int level;
    private bool isEnabled;
    private ProfileMode mode;
    private bool isReadOnly;
    private RSACryptoServiceProvider cryptoProvider;
    private byte[] publicKey;
    private byte[] privateKey;

    public CryptoSettings()
    {
        // The starting level equals the lower bound that the Level setter accepts.
        level = IntConstants.ymi(7);
        isReadOnly = IntConstants.ymi(2) != 0;
        cryptoProvider = SettingsXmlHelper.CreateRsaProvider();
    }

    public string DisplayName
    {
        get { return displayName; }
        set { displayName = value; }
    }

    public string Description
    {
        get { return description; }
        set
        {
            if (value != description)
            {
                description = value;
                // A new description gets a fresh provider, and both key arrays are cleared so the
                // getters rebuild them through KeyLoader.LoadKeys on next read.
                cryptoProvider = SettingsXmlHelper.CreateRsaProvider();
                publicKey = null;
                privateKey = null;
            }
        }
    }

    public int Level
    {
        get { return level; }
        set
        {
            // Both bounds are inclusive, and a value outside them throws before any field changes.
            if (value < IntConstants.ymi(7) || value > IntConstants.ymi(8))
            {
                throw new ArgumentOutOfRangeException(StringConstants.ymc(6400), StringConstants.ymc(6419));
            }
            // Keys are dropped only on a real change, so assigning the current level again keeps
            // the cached arrays.
            if (value != level)
            {
                privateKey = null;
                publicKey = null;
                level = value;
            }
        }
    }

    public ProfileMode Mode
    {
        get { return mode; }
        set { mode = value; }
    }

    public bool IsEnabled
    {
        get { return isEnabled; }
        set { isEnabled = value; }
    }

    public bool IsReadOnly
    {
        get { return isReadOnly; }
        set { isReadOnly = value; }
    }

    public int StateCode
    {
        get
        {
            // StateCode depends only on isReadOnly and maps false and true to two fixed constants.
            if (!isReadOnly)
            {
                return IntConstants.ymi(9);
            }
            return IntConstants.ymi(10);
        }
    }

    internal RSACryptoServiceProvider CryptoProvider
    {
        get { return cryptoProvider; }
    }

    internal byte[] PublicKey
    {
        get
        {
            // A null array triggers KeyLoader.LoadKeys on every read, so this getter can return null if
            // that call leaves the field unset.
            if (publicKey == null)
            {
                KeyLoader.LoadKeys(this);
            }
            return publicKey;
        }
        set { publicKey = value; }
    }

    internal byte[] PrivateKey
    {
        get
        {
            if (privateKey == null)
            {
                KeyLoader.LoadKeys(this);
            }
            return privateKey;
        }
        set { privateKey = value; }
    }

    public virtual void LoadFromXml(string xml)
    {
        // The reader parses the raw string in fragment mode, and prohibiting DTD processing makes
        // a document type declaration raise an XmlException instead of being processed.
        XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        reader.DtdProcessing = DtdProcessing.Prohibit;
        ReadXml(reader);
        reader.Close();
    }

    public virtual string SaveToXml(bool full)
    {
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
        WriteXml(xmlWriter, full);
        // Closing the XML writer flushes its buffered output, so the string must be taken only
        // after this call.
        xmlWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // This consumes the wrapper element, then each child in turn; every branch reads its whole
        // element, which moves the reader to the next sibling so the loop can advance.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string name = reader.Name;
            if (name == StringConstants.ymc(6600))
            {
                displayName = reader.ReadElementString();
            }
            else if (name == StringConstants.ymc(6581))
            {
                description = reader.ReadElementString();
            }
            else if (name == StringConstants.ymc(6596))
            {
                SettingsXmlHelper.ReadRsaKey(cryptoProvider, reader, StringConstants.ymc(6596));
            }
            else if (name == StringConstants.ymc(6533))
            {
                publicKey = SettingsXmlHelper.ReadBase64NamedElement(reader, StringConstants.ymc(6533));
            }
            else if (name == StringConstants.ymc(6549))
            {
                privateKey = SettingsXmlHelper.ReadBase64NamedElement(reader, StringConstants.ymc(6549));
            }
            else if (name == StringConstants.ymc(6560))
            {
                // The level is parsed with the invariant culture and is not checked against the
                // setter's range.
                level = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (name == StringConstants.ymc(6266))
            {
                // bool.Parse accepts "True" or "False" in any letter case; any other text throws
                // FormatException.
                isEnabled = bool.Parse(reader.ReadElementString());
            }
            else if (name == StringConstants.ymc(6222))
            {
                // Enum.Parse accepts a member name in matching case or a numeric string, and a
                // number need not match a defined member.
                mode = (ProfileMode)Enum.Parse(typeof(ProfileMode), reader.ReadElementString());
            }
            else if (name == StringConstants.ymc(6235))
            {
                isReadOnly = bool.Parse(reader.ReadElementString());
            }
            else
            {
                // An unexpected child name stops the read with an InvalidOperationException that
                // includes the name, and fields read before it stay changed.
                string format = StringConstants.ymc(6181);
                throw new InvalidOperationException(string.Format(format, reader.Name));
            }
        }
        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool full)
    {
        writer.WriteStartElement(StringConstants.ymc(6306));
        writer.WriteElementString(StringConstants.ymc(6281), DisplayName);
        if (full)
        {
            writer.WriteElementString(StringConstants.ymc(6277), Description);
        }
        SettingsXmlHelper.WriteRsaKey(CryptoProvider, writer, StringConstants.ymc(8045), full);
        // Reading PublicKey and PrivateKey here may call KeyLoader.LoadKeys; if an array is still
        // null afterwards, Convert.ToBase64String throws ArgumentNullException.
        writer.WriteElementString(StringConstants.ymc(7951), Convert.ToBase64String(PublicKey));
        writer.WriteElementString(StringConstants.ymc(7953), Convert.ToBase64String(PrivateKey));
        writer.WriteElementString(StringConstants.ymc(8165), Level.ToString(CultureInfo.InvariantCulture));
        // IsEnabled is written only when true, Mode only when it is not its default, and
        // IsReadOnly only when false. When ReadXml finds one of these elements absent, the field
        // keeps the value the instance already held, such as the read-only value set by the
        // constructor.
        if (IsEnabled)
        {
            writer.WriteElementString(StringConstants.ymc(8157), IsEnabled.ToString(CultureInfo.InvariantCulture));
        }
        if (Mode != default(ProfileMode))
        {
            writer.WriteElementString(StringConstants.ymc(8097), Mode.ToString());
        }
        if (!IsReadOnly)
        {
            writer.WriteElementString(StringConstants.ymc(8114), IsReadOnly.ToString(CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }
}
