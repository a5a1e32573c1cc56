/*
 * Creates and reads license keys: a record of registration date, expiration date, license count
 * and a fourth field is joined with semicolons, encrypted with TripleDESEncryption using the held
 * keycode, and stored as Base64. Each reader decrypts the stored key again and picks one field by
 * position, so keys from the create methods read back through GetRegisteredDate,
 * GetExpirationDate, GetNumberofLicenses and GetUniqueId. Create methods also overwrite the held
 * key.
 */
using System;
using Valrovio.Framework.Encryption;
using System.Globalization;

namespace Valrovio.Framework.Licensing
{
  /// <summary>
  /// Special values carried in the license-count field; any positive count also maps to Limited.
  /// </summary>
  public enum KeyType
  {
    Limited = 0,
    Unlimited = -10000,
    Trial = -10001
  }

  public class Registration
  {
    private string m_strRegistrationKey;
    private byte[] m_Keycode;

    /// <summary>
    /// Rejects a null or empty key, then test-decrypts it, so a key that is not Base64 or fails
    /// decryption makes construction throw.
    /// </summary>
    public Registration(byte[] Keycode, string RegistrationKey)
    {
      if (string.IsNullOrEmpty(RegistrationKey))
      {
        throw new Exception("Invalid registration key.  Registration key cannot be null or empty.");
      }

      m_Keycode = Keycode;
      m_strRegistrationKey = RegistrationKey;

      ValidateKey();
    }

    /// <summary>
    /// Leaves the key empty, for creating keys; the readers throw until a key is created or
    /// assigned.
    /// </summary>
    public Registration(byte[] Keycode)
    {
      m_Keycode = Keycode;
      m_strRegistrationKey = string.Empty;
    }

    public string RegistrationKey
    {
      get { return m_strRegistrationKey; }
      set { m_strRegistrationKey = value; }
    }

    /// <summary>
    /// Two registrations are equal when their key strings match exactly; the keycode is not
    /// compared.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null || base.GetType() != obj.GetType())
      {
        return false;
      }

      if (((Registration)obj).RegistrationKey == this.RegistrationKey)
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    public bool IsExpirationNever
    {
      get
      {
        DateTime expirationdate = GetExpirationDate();
        TimeSpan timeremaining = expirationdate - DateTime.Today;

        // The 10000-day threshold marks a far-future expiration; e.g. an expiration 30 years ahead
        // is about 10957 days away and counts as never expiring.
        if (timeremaining.Days >= 10000)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
    }

    public bool IsExpired
    {
      get
      {
        try
        {
          // A registration date after today also counts as expired.
          if (GetRegisteredDate() > DateTime.Today)
          {
            return true;
          }
          // A key expiring today is already expired.
          if (GetExpirationDate() <= DateTime.Today)
          {
            return true;
          }
        }
        catch (Exception)
        {
          // Any failure, including an empty key, is replaced by this one generic message.
          throw new Exception("Invalid registration key. Please make sure you entered a correct key");
        }

        return false;
      }
    }

    /// <summary>
    /// Only checks that the key decodes and decrypts; the result is discarded and failures
    /// propagate.
    /// </summary>
    public void ValidateKey()
    {
      TripleDESEncryption.DecryptDataFromByte(Convert.FromBase64String(m_strRegistrationKey), m_Keycode, m_Keycode);
    }

    /// <summary>
    /// Same check as ValidateKey, but an empty key or a failure gives false instead of an
    /// exception.
    /// </summary>
    public bool IsValid()
    {
      if (string.IsNullOrEmpty(m_strRegistrationKey))
      {
        return false;
      }

      try
      {
        TripleDESEncryption.DecryptDataFromByte(Convert.FromBase64String(m_strRegistrationKey), m_Keycode, m_Keycode);         
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    public DateTime GetRegisteredDate()
    {
      // Check to make sure the key is valid
      if (string.IsNullOrEmpty(m_strRegistrationKey))
      {
        throw new Exception("Invalid registration key.  Registration key cannot be null or empty.");
      }

      try
      {
        string UnEncryptedKey = string.Empty;
        UnEncryptedKey = TripleDESEncryption.DecryptDataFromByte(Convert.FromBase64String(m_strRegistrationKey), m_Keycode, m_Keycode);

        string[] Data = UnEncryptedKey.Split(new Char[] { ';' });

        string registereddate = Data[0];

        // The create methods write dates in en-US short format (month/day/year), so parsing with
        // the same culture round-trips whatever the machine's culture; Date drops any time part.
        return DateTime.Parse(registereddate, new CultureInfo("en-US").DateTimeFormat).Date;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    public DateTime GetExpirationDate()
    {
      // Check to make sure the key is valid
      if (string.IsNullOrEmpty(m_strRegistrationKey))
      {
        throw new Exception("Invalid registration key.  Registration key cannot be null or empty.");
      }

      try
      {
        string UnEncryptedKey = string.Empty;
        UnEncryptedKey = TripleDESEncryption.DecryptDataFromByte(Convert.FromBase64String(m_strRegistrationKey), m_Keycode, m_Keycode);

        string[] Data = UnEncryptedKey.Split(new Char[] { ';' });

        string expirationdate = Data[1];

        return DateTime.Parse(expirationdate, new CultureInfo("en-US").DateTimeFormat).Date;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    /// <summary>
    /// Any positive count gives Limited and other values are cast directly, so 0 also gives
    /// Limited, -10000 Unlimited, -10001 Trial, and any other negative an undefined KeyType value.
    /// </summary>
    public KeyType GetKeyType()
    {
      int numberoflicenses = GetNumberofLicenses();

      if (numberoflicenses > 0)
      {
        return KeyType.Limited;
      }
      return (KeyType)numberoflicenses;  
    }

    public int GetNumberofLicenses()
    {
      // Check to make sure the key is valid
      if (string.IsNullOrEmpty(m_strRegistrationKey))
      {
        throw new Exception("Invalid registration key.  Registration key cannot be null or empty.");
      }

      try
      {
        string UnEncryptedKey = string.Empty;
        UnEncryptedKey = TripleDESEncryption.DecryptDataFromByte(Convert.FromBase64String(m_strRegistrationKey), m_Keycode, m_Keycode);
        
        // A record with fewer than three fields has no count and is reported as -10000, matching
        // KeyType.Unlimited.
        if (UnEncryptedKey.Split(new Char[] { ';' }).Length > 2)
        {
          string numberoflicensesencrypted = UnEncryptedKey.Split(new Char[] { ';' })[2];

          // A non-numeric count makes int.Parse throw, which is rethrown.
          int numberoflicenses = int.Parse(numberoflicensesencrypted);

          if (numberoflicenses == -10001)
          {
            return -10001;
          }

          return numberoflicenses;
        }

        return -10000;
         
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    public TimeSpan TimeUntilExpiration()
    {
      DateTime expirationdate = GetExpirationDate();
      return expirationdate - DateTime.Today;
    }

    /// <summary>
    /// Without a count the key is created with -10001, which GetKeyType reads as Trial.
    /// </summary>
    public string CreateKey(DateTime ExpirationDate)
    {
      return CreateKey(ExpirationDate, -10001);
    }

    public string CreateSpecialKeyType(DateTime ExpirationDate, KeyType keytype)
    {
      return CreateKey(ExpirationDate, (int)keytype);
    }

    public string CreateSpecialKeyType(DateTime DateRegistered, DateTime ExpirationDate, KeyType keytype)
    {
      return CreateKey(DateRegistered, ExpirationDate, (int)keytype);
    }

    public string CreateKey(DateTime ExpirationDate, int NumberofLicenses)
    {
      DateTime DateRegistered = DateTime.Today;

      return CreateKey(DateRegistered, ExpirationDate, NumberofLicenses);
    }

    public string CreateKey(DateTime DateRegistered, DateTime ExpirationDate, int NumberofLicenses)
    {
      // The fourth field here is the current UTC time in short-time format, so keys created with
      // the same arguments in different minutes differ.
      string UnencryptedData = DateRegistered.ToString("d", new CultureInfo("en-US").DateTimeFormat) + ";" +
        ExpirationDate.ToString("d", new CultureInfo("en-US").DateTimeFormat) + ";" +
        NumberofLicenses.ToString() + ";" +
        DateTime.UtcNow.ToString("t", new CultureInfo("en-US").DateTimeFormat);

      byte[] encryptedBytes = TripleDESEncryption.EncryptDataToBytes(m_Keycode, m_Keycode, UnencryptedData);

      // Convert Encrypted Bytes to String
      m_strRegistrationKey = System.Convert.ToBase64String(encryptedBytes);

      return m_strRegistrationKey;
    }

    /// <summary>
    /// Expiration is counted from today, e.g. 30 gives a Trial key registered today and expiring 30
    /// days from today.
    /// </summary>
    public string CreateKey(int DaysToExpireFromToday)
    {
      return CreateKey(DateTime.Today.AddDays(DaysToExpireFromToday));
    }

    public string CreateUniqueKey(DateTime DateRegistered, DateTime ExpirationDate, int NumberofLicenses, string UniqueId)
    {
      // The caller's UniqueId is appended unchanged as the fourth field, so GetUniqueId reads back
      // only the part before any semicolon it contains.
      string UnencryptedData = DateRegistered.ToString("d", new CultureInfo("en-US").DateTimeFormat) + ";" +
        ExpirationDate.ToString("d", new CultureInfo("en-US").DateTimeFormat) + ";" +
        NumberofLicenses.ToString() + ";" +
        UniqueId;

      byte[] encryptedBytes = TripleDESEncryption.EncryptDataToBytes(m_Keycode, m_Keycode, UnencryptedData);

      // Convert Encrypted Bytes to String
      m_strRegistrationKey = System.Convert.ToBase64String(encryptedBytes);

      return m_strRegistrationKey;
    }

    public string CreateUniqueSpecialKeyType(DateTime DateRegistered, DateTime ExpirationDate, KeyType keytype, string UniqueId)
    {
      return CreateUniqueKey(DateRegistered, ExpirationDate, (int)keytype, UniqueId);
    }

    public string CreateUniqueSpecialKeyType(DateTime ExpirationDate, KeyType keytype, string UniqueId)
    {
      return CreateUniqueKeyFromToday(ExpirationDate, (int)keytype, UniqueId);
    }

    public string CreateUniqueKeyFromToday(DateTime ExpirationDate, int NumberofLicenses, string UniqueId)
    {
      return CreateUniqueKey(DateTime.Today, ExpirationDate, NumberofLicenses, UniqueId);
    }

    public string GetUniqueId()
    {
      // Check to make sure the key is valid
      if (string.IsNullOrEmpty(m_strRegistrationKey))
      {
        throw new Exception("Invalid registration key.  Registration key cannot be null or empty.");
      }

      try
      {
        string UnEncryptedKey = string.Empty;
        UnEncryptedKey = TripleDESEncryption.DecryptDataFromByte(Convert.FromBase64String(m_strRegistrationKey), m_Keycode, m_Keycode);

        string[] Data = UnEncryptedKey.Split(new Char[] { ';' });

        // A record with fewer than four fields makes this index throw, which is rethrown.
        string UniqueId = Data[3];

        return UniqueId;
      }
      catch (Exception e)
      {
        throw e;
      }
    }
  }
}
