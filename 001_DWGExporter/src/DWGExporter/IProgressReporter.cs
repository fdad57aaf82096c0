/*
 * Reports status text with optional detail, plus progress counts that may be unknown.
 */
namespace DWGExporter
{
    internal interface IProgressReporter
    {
        void UpdateStatus(string statusMessage, string detailMessage = null);

        void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null);
    }
}
