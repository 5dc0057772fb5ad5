/*
 * Encrypts and decrypts strings with Triple DES in ECB mode, using the same fixed key in both
 * methods. Text travels as UTF-16 bytes and ciphertext as Base64. Decrypt reverses Encrypt only
 * while both keep the same key and mode, and both return null or empty input unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Reflector.Common
{
	internal sealed class TripleDesStringCipher
	{
		public static string Encrypt(string input)
		{
			if ((input == null) || (input.Length == 0))
			{
				return input;
			}
			SymmetricAlgorithm provider = new TripleDESCryptoServiceProvider();
			provider.Key = new byte[] { 
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10
             };
			provider.Mode = CipherMode.ECB;
			// Encoding.Unicode gives two bytes per character, so "abc" becomes 6 bytes, which the
			// provider's default padding fills out to one 8-byte block.
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(input);
			return Convert.ToBase64String(provider.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
		}

		public static string Decrypt(string input)
		{
			if ((input == null) || (input.Length == 0))
			{
				return input;
			}
			SymmetricAlgorithm provider = new TripleDESCryptoServiceProvider();
			provider.Key = new byte[] { 
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10
             };
			provider.Mode = CipherMode.ECB;
			// Input that is not valid Base64 makes FromBase64String throw, and ciphertext made
			// with another key or mode can make the decryptor throw.
			byte[] buffer = Convert.FromBase64String(input);
			return System.Text.Encoding.Unicode.GetString(provider.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length));
		}

	}
}
