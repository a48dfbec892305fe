/*
 * Encrypts strings with AES under a key mixed from a fixed byte table and a caller key, giving
 * base64url text. A Windows registry store keeps values encrypted this way under a SystemTrust
 * subkey of HKEY_CLASSES_ROOT. setstore encrypts and then writes, and getstore reads and then
 * decrypts. Registry and decryption failures come back as false or null instead of an exception.
 */
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Jalmevik;

public static class SecretStore
{
    /// <summary>
    /// Sixteen bytes, so the mixed key selects AES-128; both v3encrypt and v3decrypt derive from
    /// it.
    /// </summary>
    static readonly byte[] __v3_key = {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    static readonly byte[] __v3_iv = {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };
    
    public static string v3encrypt(string text, string key)
    {
        byte[] xkey = new byte[16];
        byte[] kbytes = Encoding.UTF8.GetBytes(key);
        // For each position below the UTF-8 length of key, the table byte is XORed with the key's
        // first byte; later positions keep the table byte. A 3-byte key changes positions 0 to 2
        // only, and an empty key leaves the table as is.
        for (int i = 0; i < 16; i++)
        {
            if (kbytes.Length > i)
            {
                xkey[i] = (byte)(__v3_key[i] ^ kbytes[0]);
            }
            else
            {
                xkey[i] = __v3_key[i];
            }
        }
        
        byte[] inputBytes = Encoding.UTF8.GetBytes(text);
        
        using (Aes aes = Aes.Create())
        {
            aes.Key = xkey;
            aes.IV = __v3_iv;
            
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                // Aes.Create defaults to CBC with PKCS7 padding, so output is a whole number of
                // 16-byte blocks: 5 bytes of text become 16, and 16 bytes become 32.
                byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                return ApiHelper.base64url_encode(encryptedBytes);
            }
        }
    }
    
    public static string v3decrypt(string text, string key)
    {
        // Must derive the key exactly as v3encrypt does, or the padding check at the end of
        // decryption fails.
        byte[] xkey = new byte[16];
        byte[] kbytes = Encoding.UTF8.GetBytes(key);
        for (int i = 0; i < 16; i++)
        {
            if (kbytes.Length > i)
            {
                xkey[i] = (byte)(__v3_key[i] ^ kbytes[0]);
            }
            else
            {
                xkey[i] = __v3_key[i];
            }
        }
        
        byte[] inputBytes = ApiHelper.base64url_decode(text);
        
        using (Aes aes = Aes.Create())
        {
            aes.Key = xkey;
            aes.IV = __v3_iv;
            
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // A wrong key or altered text usually throws CryptographicException here;
                // SessionInfo.Load and getstore catch it.
                byte[] decryptedBytes = decryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }
    }
    
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool setstore(string name, string secret, string text)
    {
        // Encryption runs before the try, so an exception from it propagates instead of turning
        // into false.
        string encryptedText = v3encrypt(text, secret);
        try
        {
            // Open or create the system-wide registry key
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("SystemTrust", RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                    return false;
                
                // Set the value in the SystemTrust key
                key.SetValue(name, encryptedText, RegistryValueKind.String);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string getstore(string name, string secret)
    {
        try
        {
            // Open the system-wide registry key
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("SystemTrust"))
            {
                // A missing subkey, a missing or non-string value and a failed decryption all give
                // null, so callers cannot tell them apart.
                if (key == null)
                    return null;
                
                // Get the encrypted value
                string encryptedText = key.GetValue(name) as string;
                if (encryptedText == null)
                    return null;
                
                // Decrypt and return the value
                return v3decrypt(encryptedText, secret);
            }
        }
        catch
        {
            return null;
        }
    }
}
