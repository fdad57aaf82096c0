// Example host: does what Navisworks does for the two add-ins and no more. It opens a scene file
// as the active document, selects the items named on the command line, creates the add-in's
// plug-in class and runs one command.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Example
{
    /// <summary>
    /// Usage: Example &lt;scene.json&gt; &lt;DWGExporter|CustomTabSample&gt; &lt;command name&gt; [item name ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Each plug-in class is named only inside its lambda, so a class that cannot load
            // (for example for want of WPF under Mono) fails inside the try below, not before Main.
            var plugins = new Dictionary<string, Func<CommandHandlerPlugin>>
            {
                ["DWGExporter"] = () => new DWGExporter.MainClass(),
                ["CustomTabSample"] = () => new CustomTabSample.MainClass()
            };
            if (args.Length < 3 || !plugins.ContainsKey(args[1]))
            {
                Console.Error.WriteLine("usage: Example <scene.json> <DWGExporter|CustomTabSample> <command name> [item name ...]");
                return 2;
            }

            Document document = StandInHost.OpenScene(args[0]);
            List<ModelItem> allItems = document.Models.SelectMany(model => model.RootItem.DescendantsAndSelf).ToList();
            string[] names = args.Skip(3).ToArray();
            foreach (string missing in names.Where(name => allItems.All(item => item.DisplayName != name)))
            {
                Console.Error.WriteLine("no item named '" + missing + "' in the scene");
                return 2;
            }

            StandInHost.Select(allItems.Where(item => names.Contains(item.DisplayName)));

            try
            {
                CommandHandlerPlugin plugin = plugins[args[1]]();
                int result = plugin.ExecuteCommand(args[2]);
                Console.WriteLine("ExecuteCommand(\"" + args[2] + "\") returned " + result);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ExecuteCommand(\"" + args[2] + "\") threw " + ex);
                return 1;
            }
        }
    }
}
