/*
 * Opens an IFC file through a late-bound COM automation application and saves it next to the
 * source as NWC, NWD or both. It returns silently when no format is requested, when the ProgID is
 * not registered, or when any step throws.
 */
using global::System;
using global::System.IO;

namespace DWGExporter
{
    public static class IfcBatchConverter
    {
        /// <summary>
        /// Ouvre l'IFC via l'API d'automatisation COM puis l'exporte en NWC et/ou NWD.
        /// </summary>
        public static void Convert(string ifcPath, bool exportNwc, bool exportNwd)
        {
            if (!exportNwc && !exportNwd)
                return;

            try
            {
                // A null type means the COM class is not registered on this machine, so there is
                // nothing to convert.
                var navisAppType = Type.GetTypeFromProgID("NavisworksAutomationAPI19.Application");
                if (navisAppType == null)
                    return;

                dynamic navisApp = Activator.CreateInstance(navisAppType);
                try
                {
                    // Both exports save the same opened document, and each output keeps the IFC's
                    // folder and file name, changing only the extension.
                    dynamic doc = navisApp.OpenFile(ifcPath);

                    if (exportNwc)
                    {
                        string nwcPath = Path.ChangeExtension(ifcPath, ".nwc");
                        doc.SaveAs(nwcPath);
                    }

                    if (exportNwd)
                    {
                        string nwdPath = Path.ChangeExtension(ifcPath, ".nwd");
                        doc.SaveAs(nwdPath);
                    }

                    doc.Close();
                }
                finally
                {
                    // Quit runs in finally, so the automation instance is shut down even when
                    // opening or saving throws; doc.Close is skipped in that case.
                    navisApp.Quit();
                }
            }
            catch
            {
                // conversion non bloquante
            }
        }
    }
}
