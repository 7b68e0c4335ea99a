/*
 * Tells the controller to take the current position as home, and reports success at once without
 * awaiting anything.
 */
using System.Threading.Tasks;
using DallaNo.Print.Control;

namespace DallaNo.Print.Commands
{
    class SetHomePositionCommand : iPrintCommand
    {
        Task<bool> iPrintCommand.exec(iPrintContext context)
        {
            context.controller.setHome();
            return Task.FromResult(true);
        }
    };
}
