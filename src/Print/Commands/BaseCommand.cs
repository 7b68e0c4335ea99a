/*
 * Runs one controller command whose text comes from a subclass's send, then turns the controller's
 * reply into success, a retry, a user-declined false, or an ApplicationException. Replies that are
 * not OK become messages, and only messages that need confirmation can lead to a retry.
 */
using System;
using System.Threading.Tasks;
using DallaNo.Print.Control;
using Prot = DallaNo.Print.Control.Protocol;


namespace DallaNo.Print.Commands
{
    abstract class BaseCommand : iPrintCommand
    {
        private readonly eCommandConfirmation confirmations;

        protected abstract string send(iPrintContext context);

        public BaseCommand(eCommandConfirmation confirmations = eCommandConfirmation.AskAndRetry)
        {
            this.confirmations = confirmations;
        }

        /// <summary>
        /// Order is send, check for OK, maybe repeat once for "$h", then decide on the error; a
        /// first OK reply returns at once.
        /// </summary>
        public async virtual Task<bool> exec(iPrintContext context)
        {
            var resp = send(context);

            if(Prot.isOk(resp)) return true;

            if(!Prot.isErrorResponse(resp))
            {
                // The controller sometimes sends a malformed response to the "$h" command;
                // wait a little and send the command once more.
                if(this is SimpleCommand && ((SimpleCommand)this).command == "$h")
                {
                    Logger.Warning("The controller has sent malformed response to '$h' command: \"{0}\".", resp.Trim());
                    await Task.Delay(100);
                    resp = send(context);
                }
                // Covers both the repeated "$h" reply and any other reply that is neither OK nor
                // an error; anything else goes on to the error path.
                if(Prot.isOk(resp)) return true;
            }

            var message = Prot.errorMessage(resp, SolusPort.lastCommand);

            // Status needs confirmation, do what user say.
            if(!Prot.isConfirmation(message))
                throw new ApplicationException(message);

            var confirm = false;
            // Fail always throws, Confirm retries without asking, and AskAndRetry leaves the
            // choice to the user.
            switch(confirmations)
            {
                case eCommandConfirmation.Fail:
                    throw new ApplicationException(message);

                case eCommandConfirmation.Confirm:
                    confirm = true;
                    break;

                case eCommandConfirmation.AskAndRetry:
                    // Only a Yes answer leads to a retry; No ends in a false result, not an
                    // exception.
                    var shallRetry = await context.client.confirm(message, System.Windows.MessageBoxButton.YesNo);
                    confirm = System.Windows.MessageBoxResult.Yes == shallRetry;
                    break;

                default:
                    throw new ArgumentException("Unexpected eCommandConfirmation value");
            }

            if(!confirm)
                return false;

            // Repeats through the port's resend instead of calling send again; a second failure
            // throws with no further prompt.
            resp = context.port.resend();
            if(Prot.isOk(resp)) return true;

            throw new ApplicationException(Prot.errorMessage(resp, SolusPort.lastCommand));
        }
    }
}
