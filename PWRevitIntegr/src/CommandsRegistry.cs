using System.Collections.Generic;

namespace PWRevitIntegr
{
    /// <summary>
    /// A command of the plug-in that replaces a host command.
    /// </summary>
    public abstract class CommandBase
    {
        public abstract void Execute();
    }

    /// <summary>
    /// The plug-in's replacements of host commands, keyed by the host's command id.
    /// </summary>
    public static class CommandsRegistry
    {
        private static readonly Dictionary<string, CommandBase> s_Commands = new Dictionary<string, CommandBase>();

        public static void Register(string sCommandId, CommandBase cmd)
        {
            s_Commands[sCommandId] = cmd;
        }

        public static bool HasCommand(string sCommandId)
        {
            return sCommandId != null && s_Commands.ContainsKey(sCommandId);
        }

        public static CommandBase GetCommand(string sCommandId)
        {
            return s_Commands[sCommandId];
        }
    }
}
