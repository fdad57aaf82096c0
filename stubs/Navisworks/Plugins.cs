// Stand-in for the Navisworks host API: the plug-in base class and the attributes that describe a
// plug-in's ribbon and commands.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>
    /// Base of a plug-in that handles ribbon commands. The host creates it with the parameterless
    /// constructor and calls <see cref="ExecuteCommand"/> with the command's id.
    /// </summary>
    public abstract class CommandHandlerPlugin
    {
        /// <summary>Creates the plug-in; needs no host.</summary>
        public CommandHandlerPlugin()
        {
        }

        /// <summary>Runs the command with the given id and returns its result code.</summary>
        public abstract int ExecuteCommand(string name, params string[] parameters);
    }

    /// <summary>
    /// Names a plug-in and its developer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PluginAttribute : Attribute
    {
        /// <summary>Creates the attribute.</summary>
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        /// <summary>Plug-in name.</summary>
        public string Name { get; }

        /// <summary>Developer id.</summary>
        public string DeveloperId { get; }

        /// <summary>Name shown to the user.</summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Names the XAML resource that lays out the plug-in's ribbon.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        /// <summary>Creates the attribute.</summary>
        public RibbonLayoutAttribute(string resourceName)
        {
            ResourceName = resourceName;
        }

        /// <summary>Name of the XAML resource.</summary>
        public string ResourceName { get; }
    }

    /// <summary>
    /// Declares a ribbon tab of the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        /// <summary>Creates the attribute.</summary>
        public RibbonTabAttribute(string id)
        {
            Id = id;
        }

        /// <summary>Tab id.</summary>
        public string Id { get; }

        /// <summary>Tab caption.</summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Declares one command; its id is the name passed to
    /// <see cref="CommandHandlerPlugin.ExecuteCommand"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        /// <summary>Creates the attribute.</summary>
        public CommandAttribute(string id)
        {
            Id = id;
        }

        /// <summary>Command id.</summary>
        public string Id { get; }

        /// <summary>Small icon file.</summary>
        public string Icon { get; set; }

        /// <summary>Large icon file.</summary>
        public string LargeIcon { get; set; }

        /// <summary>Tooltip text.</summary>
        public string ToolTip { get; set; }
    }
}
