namespace Reflector.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// The /execute values of the command line, in the order given.
    /// </summary>
    internal class StringQueue
    {
        private Queue<string> items = new Queue<string>();

        /// <summary>
        /// Null adds nothing: CommandTarget passes GetArguments("execute"), which is null when the
        /// option is absent.
        /// </summary>
        public void Add(IEnumerable<string> values)
        {
            if (values != null)
            {
                foreach (string value in values)
                {
                    this.items.Enqueue(value);
                }
            }
        }
    }
}
