using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CustomTabSample
{
    /// <summary>
    /// Builds the key under which the native NWC writer reuses one item's complete geometry
    /// assembly for another item. Two items get the same key only when they list the same source
    /// geometry keys with the same relative transforms and winding flags in the same order, so a
    /// reused assembly looks exactly like the one the second item would have built.
    /// </summary>
    internal sealed class NativeNwcAssemblyKeyBuilder
    {
        private readonly StringBuilder entries = new StringBuilder();
        private int entryCount;
        private bool invalid;

        /// <summary>
        /// Records one fragment: its source geometry key, its 16-value row-major transform relative
        /// to the item placement, and whether that transform reverses winding. Transform values are
        /// rounded the way placement keys are (values under 1e-10 become 0, the rest are rounded to
        /// 9 decimals), so tiny numeric noise does not split equal items. A blank key, or a
        /// transform that is not 16 values long, makes <see cref="Complete"/> return null, because
        /// such a fragment has no identity that another item could match.
        /// </summary>
        public void Add(string? sourceGeometryKey, double[] transform, bool reverses)
        {
            if (invalid) return;
            if (string.IsNullOrWhiteSpace(sourceGeometryKey) || transform == null || transform.Length != 16)
            {
                invalid = true;
                return;
            }

            // The key's length goes first, so no key can run into the fields after it.
            entries.Append(sourceGeometryKey!.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(sourceGeometryKey)
                .Append('|')
                .Append(reverses ? 'R' : 'N');
            for (int i = 0; i < 16; i++)
            {
                double value = Math.Abs(transform[i]) < 1e-10 ? 0d : Math.Round(transform[i], 9, MidpointRounding.AwayFromZero);
                entries.Append('|').Append(BitConverter.DoubleToInt64Bits(value).ToString("X16", CultureInfo.InvariantCulture));
            }
            entries.Append('\n');
            entryCount++;
        }

        /// <summary>
        /// Marks the item as not reusable, for example after a fragment failed and the item's set of
        /// instances may be incomplete. Later calls to <see cref="Add"/> are ignored.
        /// </summary>
        public void Invalidate()
        {
            invalid = true;
        }

        /// <summary>
        /// Returns the assembly key, a lowercase SHA-256 hex string of 64 characters over every
        /// recorded entry in order. Returns null when the builder was invalidated, when nothing
        /// was added, or when any added source key was blank; the writer then builds a fresh,
        /// unshared assembly for the item.
        /// </summary>
        public string? Complete()
        {
            if (invalid || entryCount == 0) return null;

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(entries.ToString()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
