// Stand-in for the Navisworks host API: the low-level interop calls for global options and unit
// display preferences.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Autodesk.Navisworks.Api.Interop
{
    /// <summary>
    /// How linear values are displayed.
    /// </summary>
    public enum LcOaUnitLinearDisplayFormat
    {
        /// <summary>Decimal numbers in the display unit.</summary>
        DecimalUnits = 0,

        /// <summary>Feet and decimal inches.</summary>
        FeetAndInches = 1,

        /// <summary>Feet and fractional inches.</summary>
        FeetAndInchesFractions = 2,

        /// <summary>Fractional inches.</summary>
        InchesFractions = 3,

        /// <summary>Yards, feet and fractional inches.</summary>
        YardsFeetInchesFractions = 4,

        /// <summary>Miles, yards, feet and fractional inches.</summary>
        MilesYardsFeetInchesFractions = 5,

        /// <summary>Feet and decimal inches, engineering style.</summary>
        Engineering = 6
    }

    /// <summary>
    /// Holds the global options lock from creation until disposal. Options are read and written
    /// only through a root obtained while the lock is held.
    /// </summary>
    public class LcUOptionLock : IDisposable
    {
        private bool _held;

        /// <summary>Takes the lock (waits while another thread holds it).</summary>
        public LcUOptionLock()
        {
            Monitor.Enter(LcUOption.SyncRoot);
            _held = true;
        }

        /// <summary>True until disposed.</summary>
        internal bool IsHeld => _held;

        /// <summary>Releases the lock; later calls do nothing.</summary>
        public void Dispose()
        {
            if (_held)
            {
                _held = false;
                Monitor.Exit(LcUOption.SyncRoot);
            }
        }
    }

    /// <summary>
    /// The host's global options: named constants by option name, kept for the process. A scene
    /// may seed them (see the scene loader).
    /// </summary>
    public static class LcUOption
    {
        internal static readonly object SyncRoot = new object();

        internal static readonly Dictionary<string, NamedConstant> Values = new Dictionary<string, NamedConstant>(StringComparer.Ordinal);

        /// <summary>The options root; the lock must be held.</summary>
        public static LcUOptionSet GetRoot(LcUOptionLock optionLock)
        {
            if (optionLock == null || !optionLock.IsHeld)
            {
                throw new InvalidOperationException("The options lock is not held.");
            }

            return new LcUOptionSet(optionLock);
        }
    }

    /// <summary>
    /// The options root, usable while the lock it came from is held.
    /// </summary>
    public class LcUOptionSet
    {
        private readonly LcUOptionLock _lock;

        internal LcUOptionSet(LcUOptionLock optionLock)
        {
            _lock = optionLock;
        }

        /// <summary>A reference to the named option (set or not), for <see cref="GetConstant"/>.</summary>
        public string GetName(string name)
        {
            CheckLock();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("An option name is required.", nameof(name));
            }

            return name;
        }

        /// <summary>The option's value as a named-constant variant, or null when it is not set.</summary>
        public VariantData GetConstant(string nameRef)
        {
            CheckLock();
            return nameRef != null && LcUOption.Values.TryGetValue(nameRef, out NamedConstant value)
                ? new VariantData(VariantKind.NamedConstant, value)
                : null;
        }

        /// <summary>Sets the option to a named constant.</summary>
        public void SetName(string name, NamedConstant value)
        {
            CheckLock();
            LcUOption.Values[GetName(name)] = value ?? throw new ArgumentNullException(nameof(value));
        }

        private void CheckLock()
        {
            if (!_lock.IsHeld)
            {
                throw new InvalidOperationException("The options lock has been released.");
            }
        }
    }

    /// <summary>
    /// The host's option registry.
    /// </summary>
    public static class LcOpRegistry
    {
        /// <summary>
        /// Makes the global options permanent. The stand-in keeps options in memory for the whole
        /// process, so they already outlive the lock and there is nothing more to write.
        /// </summary>
        public static void SaveGlobalOptions()
        {
        }
    }

    /// <summary>
    /// The user's unit display preferences, taken from the active document's scene.
    /// </summary>
    public static class LcOaUnitProps
    {
        /// <summary>Display unit for lengths; throws when no document is open.</summary>
        public static Units GetLinearUnitPref()
        {
            return RequireDocument().DisplayUnits;
        }

        /// <summary>Display format for lengths; throws when no document is open.</summary>
        public static LcOaUnitLinearDisplayFormat GetLinearFormatPref()
        {
            return RequireDocument().DisplayFormat;
        }

        private static Document RequireDocument()
        {
            return Application.ActiveDocument ?? throw new InvalidOperationException("No document is open.");
        }
    }
}
