/*
 * Defines one asynchronous print step run against a print context, plus byte enums for the
 * confirmation policy and the move axis.
 */
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using System.Threading.Tasks;

namespace DallaNo.Print.Commands
{
    interface iPrintCommand
    {
        /// <summary>
        /// true means it's ok to advance.
        /// </summary>
        Task<bool> exec(iPrintContext context);
    }

    public enum eCommandConfirmation: byte
    {
        AskAndRetry, Fail, Confirm
    }

    public enum eMoveAxis: byte
    {
        X, Z
    }
}
