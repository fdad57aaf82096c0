/*
 * Drives the selection-set and viewpoint cleanup, the Support command and the section exporter
 * lookup of MainClass against a scene loaded through TestSupport. The cleanup tests count both
 * kinds of item before and after each delete, so a delete that touched the other kind would show.
 * Private members of MainClass are reached through reflection by the names and argument layout
 * written here, so renaming them breaks these tests.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using DWGExporter;
using Xunit;
using ZenteRix;

namespace Tests
{
    /// <summary>
    /// The commands of DWGExporter.MainClass other than the exports.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void DeleteSetsRemovesEverySetInNestedFolders()
        {
            Document doc = TestSupport.OpenScene("plant.json");
            // The scene starts with four selection sets and three saved viewpoints.
            Assert.Equal(4, NavisworksCleanup.CountSelectionSets(doc));

            var result = NavisworksCleanup.DeleteAllSets();

            Assert.Empty(result.errors);
            Assert.Equal(0, NavisworksCleanup.CountSelectionSets(doc));
            Assert.Equal(3, NavisworksCleanup.CountSavedViewpoints(doc));
        }

        [Fact]
        public void DeleteViewpointsRemovesEveryViewpointInNestedFolders()
        {
            Document doc = TestSupport.OpenScene("plant.json");
            Assert.Equal(3, NavisworksCleanup.CountSavedViewpoints(doc));

            var result = NavisworksCleanup.DeleteSavedViewpoints();

            Assert.Empty(result.errors);
            Assert.Equal(0, NavisworksCleanup.CountSavedViewpoints(doc));
            Assert.Equal(4, NavisworksCleanup.CountSelectionSets(doc));
        }

        [Fact]
        public void CleanupWithoutADocumentReportsIt()
        {
            // With no document open, each cleanup returns exactly one error, the fixed text
            // compared below, instead of throwing.
            StandInHost.CloseDocument();

            Assert.Equal("No active document is open. Load a model first.", Assert.Single(NavisworksCleanup.DeleteAllSets().errors));
            Assert.Equal("No active document is open. Load a model first.", Assert.Single(NavisworksCleanup.DeleteSavedViewpoints().errors));
        }

        [Fact]
        public void SupportOpensTheVendorPageAndIgnoresARepeatWithinTwoSeconds()
        {
            var plugin = new MainClass();

            // The page goes to the desktop through Process.Start with shell execute. Mono 6.8's
            // shell execute never hands a URL on to xdg-open, so here the attempt surfaces as its
            // Win32Exception instead of a browser.
            var opening = Assert.Throws<Win32Exception>(() => plugin.ExecuteCommand("Support"));
            // The stack trace shows the exception came from the launch call itself, not from
            // earlier in the command.
            Assert.Contains("Process.Start", opening.StackTrace);
            // A second call straight after does not throw and returns 0, so the repeat is ignored
            // without trying to open the page.
            Assert.Equal(0, plugin.ExecuteCommand("Support"));
        }

        [Fact]
        public void SectionExporterIsFoundInTheDependenciesFolderWithItsEntryPoint()
        {
            // Reflection writes the method's out values back into this array; slot 2 is read as
            // the resolved path and slot 3 as a list of strings joined into the failure message.
            var args = new object?[4];
            bool found = (bool)typeof(MainClass)
                .GetMethod("TryResolveSectionExporterAssemblyPath", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, args)!;

            Assert.True(found, string.Join(Environment.NewLine, (System.Collections.Generic.List<string>)args[3]!));
            string pluginRoot = Path.GetDirectoryName(typeof(MainClass).Assembly.Location)!;
            Assert.Equal(Path.Combine(pluginRoot, "Dependencies", "CustomTabSample.dll"), (string)args[2]!);

            // As RunSectionExporterCommand looks them up once the assembly is loaded.
            Assembly sectionExporter = Assembly.LoadFrom((string)args[2]!);
            // The first name in SectionExporterTypeNames that the loaded assembly resolves gives
            // the entry type, which must have ExecuteCommand(string, string[]) and a public
            // parameterless constructor.
            var typeNames = (string[])typeof(MainClass).GetField("SectionExporterTypeNames", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Type type = typeNames.Select(name => sectionExporter.GetType(name, throwOnError: false)).First(t => t != null)!;
            Assert.NotNull(type.GetMethod("ExecuteCommand", new[] { typeof(string), typeof(string[]) }));
            Assert.NotNull(Activator.CreateInstance(type));
        }
    }
}
