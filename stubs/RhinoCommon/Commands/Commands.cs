// Stand-in for Rhino (RhinoCommon): commands — the registry of the loaded plug-ins' commands, found by English name and run by RhinoApp.RunScript.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4,
        CancelModelessDialog = 5,
        ExitRhino = 0x0FFFFFFF
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    [Flags]
    public enum Style
    {
        None = 0,
        Hidden = 1,
        ScriptRunner = 2,
        Transparent = 4,
        DoNotRepeat = 8,
        NotUndoable = 16
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles)
        {
            Styles = styles;
        }

        public Style Styles { get; }
    }

    public abstract class Command
    {
        static readonly List<Command> s_commands = new List<Command>();
        static int s_running;

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static bool InCommand() => s_running > 0;

        internal static Command Find(string englishName) =>
            s_commands.FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

        internal static void Clear() => s_commands.Clear();

        internal static void Register(Command command)
        {
            if (command != null && Find(command.EnglishName) == null)
                s_commands.Add(command);
        }

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            s_running++;
            try
            {
                return RunCommand(doc, mode);
            }
            catch (Exception ex)
            {
                // Rhino reports an exception thrown by a command and carries on.
                RhinoApp.WriteLine("Command " + EnglishName + " failed: " + ex);
                return Result.Failure;
            }
            finally
            {
                s_running--;
            }
        }
    }
}
