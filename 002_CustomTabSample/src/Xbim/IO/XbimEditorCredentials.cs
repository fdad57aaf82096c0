/*
 * Exposes settable application and editor identity strings on a subclass of xBIM's
 * XbimEditorCredentials, under the Xbim.IO namespace.
 */
namespace Xbim.IO
{
    internal class XbimEditorCredentials : Ifc.XbimEditorCredentials
    {
        public string ApplicationDevelopersName { get; set; }
        public string ApplicationFullName { get; set; }
        public string ApplicationIdentifier { get; set; }
        public string ApplicationVersion { get; set; }
        public string EditorsFamilyName { get; set; }
        public string EditorsGivenName { get; set; }
        public string EditorsOrganisationName { get; set; }
    }
}
