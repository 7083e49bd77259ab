using System;

namespace Exponential.Shared.Utility
{
    static class Crypto
    {
        private const String CRYPTO_KEY = "<crypto-key>";

        public static String StringDecrypt(this String encryptedValue)
        {
            string returnValue = "";

            try
            {
                Encrypt(ref encryptedValue, ref returnValue, CRYPTO_KEY);
            }
            catch
            {
                returnValue = "";
            }

            return returnValue;
        }

        public static String StringEncrypt(this String plainTextValue)
        {
            string returnValue = "";

            try
            {
                Encrypt(ref returnValue, ref plainTextValue, CRYPTO_KEY);
            }
            catch
            {
                returnValue = "";
            }

            return returnValue;
        }
        
        private static void Encrypt(ref String plainText, ref String cipherText, String keyValue)
        {
            // This is a simple reversible Encrypt/Decrypt algorithm.
            // Given a key this algorithm will produce two reversible functions.
            // 
            // The first : Can Encrypt a plain text value.
            // The Second : Can Decrypt a cipher text value.


            bool Decrypt = false;
            string s; // Will store either plainText or CipherText

            // Encrypt / Decrypt flag
            if (!(String.IsNullOrEmpty(plainText)))
            {
                Decrypt = true;
                s = plainText;
            }
            else
            {
                s = cipherText;
            }

            char seed = 'J'; // To start with
            int counter = 1;
            // Length of the key string.
            int len = keyValue.Length;
            char[] key = keyValue.ToCharArray();
            // Character array from the input string(plain/cipher).
            char[] inputa = s.ToCharArray();

            string RetVal = "";
            for (int j = 1; j <= s.Length; j++)
            {
                // Obtain the next input character.
                char nextch = (char)inputa[j - 1];
                // Encrypt/Decrypt the character
                char ch = (char)(nextch ^ (key[counter - 1]) ^ seed ^ Convert.ToInt32(j / 6.0) % 255);
                // Append it to the return string
                RetVal = RetVal + Convert.ToString(ch);
                // Is plain text?
                seed = Decrypt ? nextch : ch;
                // If the string is longer than the key(secret) , repeat it.
                if (++counter > len)
                {
                    counter = 1;
                }
            }
            // Return or Save CipherText/PlainText with the results.            
            if (Decrypt)
            {
                cipherText = RetVal;
            }
            else
            {
                // Return or Save CipherText/PlainText with the results.
                plainText = RetVal;
            }
        }

    } // Class Ending
} // NameSpace Ending
// File Ending
