/*
 * Validates a license key offline against a number derived from the MD5 digest of the product
 * name. CheckLocal first recomputes that number into the shared static fields. It then checks the
 * key's length and layout, and looks for a group whose leading hex letter divides that group's
 * digits to the number. Finally it requires the digits of all groups, minus that group's, to add
 * up to a fixed total.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace USB_Encrypt_App.Classes
{
    static class LicenseKeyLogic
    {
        private static readonly string ProductName = "A-Cipher";
        /// <summary>
        /// Overwritten on every CheckLocal call, so these hold the values from the most recent
        /// check.
        /// </summary>
        private static string KeyBase;
        private static int KeyValue;

        //Check License Key
        public static bool CheckLocal(string licenseKey)
        {
            //Remove surrounding spaces
            licenseKey = licenseKey.Trim(' ');

            //Calculate key values from product names
            KeyBase = CalculateMD5Hash(ProductName);
            // The last two hex characters form a byte from 0 to 255, which is divided by three and
            // floored until it is below 60; for example, 200 gives 66 and then 22.
            KeyValue = Convert.ToInt32(KeyBase.Substring(KeyBase.Length - 2), 16);
            while (KeyValue >= 60) KeyValue = (int)Math.Floor((KeyValue / 3M));
            // Required total of the digits of every group except the matched key group.
            var KeyNum = 40;

            Console.WriteLine($"{ProductName}: {KeyBase}/{KeyValue}/{KeyNum}");

            //Check length
            if (licenseKey.Length != 24) return false;

            //Split key
            var keySplit = licenseKey.Split('-');

            //Create regular express expression
            var format1 = new Regex("([0-9a-zA-Z]{4})");    //Regular letters
            // The first pattern is unanchored, but together with the four-character length check
            // it forces whole groups of letters and digits. The second one needs a leading a to f
            // followed by digits, as in "b27x". With five groups of four plus four hyphens, a
            // valid key is exactly 24 characters.
            var format2 = new Regex(@"^([a-fA-F]{1})([0-9]+)");   //Key Letters

            //Check format
            if ((keySplit.Count() != 5) ||
                (keySplit.Where(p => p.Length != 4).Count() > 0) ||
                (keySplit.Where(p => !format1.IsMatch(p)).Count() > 0) ||
                (keySplit.Where(p => format2.IsMatch(p)).Count() < 1)) return false;

            //Get parts starting with key letters
            var key = keySplit.Where(p => format2.IsMatch(p)).ToArray();

            //Calculate key existence
            bool f = false;
            int kv = 0;
            foreach (var k in key)
            {
                // A letter from a to f read as hex gives 10 to 15, so the division below never
                // divides by zero.
                int firstint = Convert.ToInt32(k.Substring(0, 1), 16);
                // Every non-digit is stripped, so "b2x7" yields 27, not only the leading run of
                // digits.
                int secondint = int.Parse(Regex.Replace(k, @"[^0-9]", ""));
                // Integer division lets a range pass; with letter b (11) and a KeyValue of 2, the
                // digits 22 through 32 all match.
                if (secondint / firstint == KeyValue)
                {
                    f = true;
                    // Only the first matching group is taken, and its digits are subtracted from
                    // the sum below.
                    kv = secondint;
                    break;
                }
            }
            if (!f)
            {
                return false;
            }

            //Calculate sum of integers of all parts
            int sum = 0;
            foreach (var lk in keySplit)
            {
                try
                {
                    // A group with no digits leaves an empty string, which int.Parse rejects, so
                    // every group needs at least one digit.
                    sum += int.Parse(Regex.Replace(lk, @"[^0-9]", ""));
                }
                catch
                {
                    return false;
                }
            }

            //If sum - kv != KeyNum, license is invalid
            if (sum - kv != KeyNum) return false;

            return true;
        }

        //Calculate MD5 Hash
        private static string CalculateMD5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" writes each byte as two uppercase hex digits, so the 16-byte hash becomes
                // 32 characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
