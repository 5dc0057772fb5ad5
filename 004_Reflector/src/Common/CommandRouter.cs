namespace Reflector.Common
{
    using System.Collections;
    using Reflector.Application;

    /// <summary>
    /// Hands each command to the most recently added target that reports it available, so the
    /// active browser item is asked before the browser and the main window.
    /// </summary>
    internal class CommandRouter : ICommandRouter
    {
        private ArrayList targets = new ArrayList();

        public void AddTarget(ICommandTarget target)
        {
            this.targets.Add(target);
        }

        public void RemoveTarget(ICommandTarget target)
        {
            this.targets.Remove(target);
        }

        public void Execute(string commandName)
        {
            for (int i = this.targets.Count - 1; i >= 0; i--)
            {
                ICommandTarget target = (ICommandTarget) this.targets[i];
                if (target.QueryStatus(commandName))
                {
                    target.Execute(commandName);
                    return;
                }
            }
        }

        public bool QueryStatus(string commandName)
        {
            for (int i = this.targets.Count - 1; i >= 0; i--)
            {
                if (((ICommandTarget) this.targets[i]).QueryStatus(commandName))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
