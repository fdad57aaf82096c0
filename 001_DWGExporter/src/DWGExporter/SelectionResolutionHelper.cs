/*
 * Reads and writes the Navisworks selection resolution global option through LcUOption while
 * holding an option lock. The value is stored as a named constant in the form prefix:number. The
 * getter parses the number after the last colon, and the setter writes that same form and then
 * saves the global options.
 */
using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;

namespace DWGExporter
{
    static class SelectionResolutionHelper
    {
        private const string OptionName = "interface.selection.resolution";

        public static int? GetSelectionResolution()
        {
            try
            {
                using (var locker = new LcUOptionLock())
                {
                    var root = LcUOption.GetRoot(locker);
                    var nameRef = root.GetName(OptionName);
                    if (nameRef != null)
                    {
                        dynamic value = ((dynamic)root).GetConstant(nameRef);
                        if (value != null)
                        {
                            NamedConstant nc = value.ToNamedConstant();
                            string display = nc.DisplayName ?? nc.ToString();
                            int colon = display.LastIndexOf(':');
                            // For example, "RoamerGUI_PickResolution:3" yields 3. A missing
                            // option, no colon, a suffix that is not a number, or any exception
                            // yields null instead.
                            if (colon >= 0 && int.TryParse(display.Substring(colon + 1), out int p))
                                return p;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        public static void SetSelectionResolution(int value)
        {
            using (var locker = new LcUOptionLock())
            {
                var root = LcUOption.GetRoot(locker);
                string roamerValue = string.Format("RoamerGUI_PickResolution:{0}", value);
                root.SetName(OptionName, new NamedConstant(roamerValue));
                // The save is called while the lock is still held, right after the new name is
                // set.
                LcOpRegistry.SaveGlobalOptions();
            }
        }
    }
}
