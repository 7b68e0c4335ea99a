/*
 * Sends a fixed line of text through a "{0}" pattern, so the text is passed as an argument and not
 * as the pattern; BaseCommand handles the reply.
 */
using DallaNo.Print.Control;

namespace DallaNo.Print.Commands
{
    class SimpleCommand : BaseCommand
    {
        public readonly string command;

        public SimpleCommand(string command, eCommandConfirmation confirmations = eCommandConfirmation.AskAndRetry) : base(confirmations)
        {
            this.command = command;
        }

        protected override string send(iPrintContext context)
        {
            return context.port.sendLine("{0}", command);
        }
    }
}
