/*
 * A print step that only waits for the given time and then reports success, sending nothing to any
 * device.
 */
using System;
using System.Threading.Tasks;

namespace DallaNo.Print.Commands
{
    class DelayCommand : iPrintCommand
    {
        private readonly TimeSpan delay;

        public DelayCommand(TimeSpan delay)
        {
            this.delay = delay;
        }

        async Task<bool> iPrintCommand.exec(iPrintContext context)
        {
            await Task.Delay(delay);
            return true;
        }
    }
}
