// Stand-in for the host program's SDK: colour, thread, collection, date and password helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Colours are ARGB integers.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>"#RRGGBB" or "#AARRGGBB" as an ARGB colour.</summary>
        public static int ToArgb(string hex)
        {
            var digits = hex.TrimStart('#');
            var value = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((int)(digits.Length <= 6 ? value | 0xFF000000 : value));
        }

        /// <summary>"#RRGGBB" as an opaque colour.</summary>
        public static int ToRgb(this string hex) => ToArgb(hex) | unchecked((int)0xFF000000);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour that looks random but is always the same for the same name.</summary>
        public static int GetRandomColor(string name)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(name ?? ""));
            return ColorHelper.RgbValuesToColor(64 + hash[0] % 160, 64 + hash[1] % 160, 64 + hash[2] % 160);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>The host's password protector: AES-GCM under a key kept in the host's data folder.</summary>
    public class IPE
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private readonly string keyFile;

        public IPE(string keyFile)
        {
            this.keyFile = keyFile;
        }

        public string Encrypt(string password)
        {
            var plain = Encoding.UTF8.GetBytes(password);
            var sealedData = new byte[NonceSize + TagSize + plain.Length];
            var nonce = sealedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key(), TagSize);
            aes.Encrypt(nonce, plain, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
            return Convert.ToBase64String(sealedData);
        }

        public string Decrypt(string encryptedPassword)
        {
            var sealedData = Convert.FromBase64String(encryptedPassword);
            var plain = new byte[sealedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(sealedData.AsSpan(0, NonceSize), sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }

        private byte[] Key()
        {
            lock (this)
            {
                if (!File.Exists(keyFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                    File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
                }
                return File.ReadAllBytes(keyFile);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        private const int TooltipDescriptionLength = 500;

        /// <summary>The name, and the description below it where it says more.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrWhiteSpace(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        /// <summary>As the details, cut to a tooltip's length.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string description)
        {
            var details = GetPluginDetailsDescription(displayName, description);
            return details == null || details.Length <= TooltipDescriptionLength ? details : details.Substring(0, TooltipDescriptionLength) + "…";
        }
    }
}
