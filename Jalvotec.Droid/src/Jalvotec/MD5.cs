namespace Jalvotec
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    using Android.Content;

    using Com.Flurry.Android;

    public static class MD5
    {
        public static string GetMD5 (string src)
        {
            // Hash algorithm looked up by name; the result is lowercase hex with no dashes, so 16
            // bytes give 32 characters.
            var md = System.Security.Cryptography.CryptoConfig.CreateFromName("MD5") as System.Security.Cryptography.HashAlgorithm;
            // The input is encoded as UTF-8 before hashing, so the same text always gives the same
            // digest.
            var bs = md.ComputeHash(Encoding.UTF8.GetBytes(src));
            return System.BitConverter.ToString (bs).Replace ("-", string.Empty).ToLowerInvariant ();
        }
    }
}
