/*
 * Gives the factor that converts a length in the active Navisworks document's units to
 * millimetres.
 */
using Autodesk.Navisworks.Api;


namespace CustomTabSample
{
    public static class UnitUtils
    {
        public static double GetLinearToMillimeterFactor()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // With no open document, and for any unit not listed below, the factor is 1.0, so
            // values pass through as if they were already in millimetres.
            if (doc == null) return 1.0;

            switch (doc.Units)
            {
                case Units.Kilometers: return 1000000.0;
                case Units.Centimeters: return 10.0;
                case Units.Millimeters: return 1.0;
                case Units.Meters: return 1000.0;
                case Units.Micrometers: return 0.001;
                case Units.Miles: return 1609344.0;
                case Units.Yards: return 914.4;
                // For example, 10 feet times 304.8 gives 3048 mm.
                case Units.Feet: return 304.8;
                case Units.Inches: return 25.4;
                case Units.Mils: return 0.0254;
                case Units.Microinches: return 0.0000254;

                default: return 1.0;
            }
        }

    }
}
