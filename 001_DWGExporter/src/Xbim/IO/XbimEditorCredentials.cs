using System.Xml.Serialization;

namespace Xbim.IO
{
    /// <summary>
    /// The definition of the editor as saved in the STEP file.
    /// </summary>
    internal class XbimEditorCredentials : Xbim.Ifc.XbimEditorCredentials
    {

        /// <summary>
        /// These properties hide the same-named members of the base type rather than overriding
        /// them.
        /// </summary>
        public string ApplicationDevelopersName { get; set; }

        public string ApplicationFullName { get; set; }

        public string ApplicationIdentifier { get; set; }

        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Editor name fields for the person recorded as editor in the file.
        /// </summary>
        public string EditorsFamilyName { get; set; }

        public string EditorsGivenName { get; set; }

        public string EditorsOrganisationName { get; set; }
    }
}
