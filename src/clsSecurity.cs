/*
 * Supplies the cipher Service uses to unwrap incoming SQL text, parameter names, slot indexes and
 * credentials, plus Base64 helpers and event logging. Encrypt and Decrypt hash the strKEY string
 * with MD5 into a 16-byte TripleDES key, use ECB with PKCS7 padding and carry ciphertext as
 * Base64, so a client must use the same key text and settings to produce values that Decrypt
 * accepts.
 */
using System.Security.Cryptography;
using System.Text;
using System;
using System.Web.Configuration;

using System.Web;
using System.Security.Principal;
using System.Security;

public class clsSecurity
{
    public static string EncryptKey = WebConfigurationManager.ConnectionStrings["strKEY"].ConnectionString;

    /// <summary>
    /// Returns the Base64 of the UTF-16 bytes: 'A' gives bytes 41 00 and so 'QQA='.
    /// ConvertFromBase64 reverses it.
    /// </summary>
    public static string ConvertToBase64(string strSource)
    {
        byte[] b = System.Text.Encoding.Unicode.GetBytes(strSource);
        return Convert.ToBase64String(b);
    }

    public static string ConvertFromBase64(string strSource)
    {
        byte[] b = Convert.FromBase64String(strSource);
        return System.Text.Encoding.Unicode.GetString(b);
    }

    public static string Encrypt(string source)
    {
        byte[] arrPlaintext = System.Text.Encoding.UTF8.GetBytes(source);
        MD5CryptoServiceProvider objHashMD5 = new MD5CryptoServiceProvider();
        // A 16-byte key makes TripleDES reuse the first half as its third key.
        byte[] key = objHashMD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(EncryptKey));
        objHashMD5.Clear();
        TripleDESCryptoServiceProvider objDESCrypto = new TripleDESCryptoServiceProvider();
        objDESCrypto.Key = key;
        objDESCrypto.Mode = CipherMode.ECB;
        objDESCrypto.Padding = PaddingMode.PKCS7;
        ICryptoTransform objTransform = objDESCrypto.CreateEncryptor();
        byte[] arrEncrypt = objTransform.TransformFinalBlock(arrPlaintext, 0, arrPlaintext.Length);
        objDESCrypto.Clear();
        return Convert.ToBase64String(arrEncrypt, 0, arrEncrypt.Length);
    }

    public static string Decrypt(string source)
    {
        // Malformed Base64 fails here, before any decryption; a wrong key usually fails at
        // TransformFinalBlock when the padding check breaks.
        byte[] arrInput = Convert.FromBase64String(source);
        MD5CryptoServiceProvider objHashMD5 = new MD5CryptoServiceProvider();
        byte[] key = objHashMD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(EncryptKey));
        objHashMD5.Clear();
        TripleDESCryptoServiceProvider objDESCrypto = new TripleDESCryptoServiceProvider();
        objDESCrypto.Key = key;
        objDESCrypto.Mode = CipherMode.ECB;
        objDESCrypto.Padding = PaddingMode.PKCS7;
        ICryptoTransform objTransform = objDESCrypto.CreateDecryptor();
        byte[] arrDecrypt = objTransform.TransformFinalBlock(arrInput, 0, arrInput.Length);
        objDESCrypto.Clear();
        return System.Text.Encoding.UTF8.GetString(arrDecrypt);
    }

    public static void WriteEventLog(string xLOG)
    {
        // An exception from WriteEntry replaces the one being handled in Service's catch blocks.
        System.Diagnostics.EventLog.WriteEntry("Service", xLOG, System.Diagnostics.EventLogEntryType.Error);
    }
}
