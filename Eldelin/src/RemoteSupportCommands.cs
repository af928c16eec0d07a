using System;
using System.Collections.Generic;
using Zalsabex.Moo;

namespace Eldelin
{
    /// <summary>
    /// The commands that a remote support server may send; the host registers them.
    /// </summary>
    public class RemoteSupportCommands
    {
        public static RemoteSupportCommands Instance { get; } = new RemoteSupportCommands();

        Dictionary<string, RemoteSupportCommand> _commands = new Dictionary<string, RemoteSupportCommand>();

        public void Register(string name, Action<MooRequestContext, MooMessage> action)
        {
            lock (_commands)
                _commands[name] = new RemoteSupportCommand(action);
        }

        /// <summary>
        /// Null when the name is unknown.
        /// </summary>
        public RemoteSupportCommand Get(string name)
        {
            RemoteSupportCommand command;
            lock (_commands)
                return _commands.TryGetValue(name, out command) ? command : null;
        }
    }

    public class RemoteSupportCommand
    {
        public Action<MooRequestContext, MooMessage> Action { get; private set; }

        public RemoteSupportCommand(Action<MooRequestContext, MooMessage> action)
        {
            Action = action;
        }
    }
}
