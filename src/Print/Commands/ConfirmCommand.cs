/*
 * Asks the user a yes/no question through the print client, and reports success only if the answer
 * is Yes.
 */
using System.Threading.Tasks;
using System.Windows;

namespace DallaNo.Print.Commands
{
    class ConfirmCommand : iPrintCommand
    {
        public ConfirmCommand( string question )
        {
            this.question = question;
        }

        async Task<bool> iPrintCommand.exec( iPrintContext context )
        {
            // Any other result, such as No, yields false, which ends an enclosing batch.
            return await context.client.confirm( question, MessageBoxButton.YesNo ) == MessageBoxResult.Yes;
        }

        readonly string question;
    }
}
