/*
 * Runs a series of print commands as one command, strictly in order, and stops at the first one
 * that reports failure.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DallaNo.Print.Commands
{
    class CommandBatch : iPrintCommand
    {
        readonly IEnumerable<iPrintCommand> commands;

        public CommandBatch( params iPrintCommand[] batch ) : this( (IEnumerable<iPrintCommand>)batch ) { }

        /// <summary>
        /// Lazily yields c0 and then the items of bb. Because this is an iterator, each enumeration
        /// of commands runs it again and walks bb again.
        /// </summary>
        static IEnumerable<iPrintCommand> batch( iPrintCommand c0, IEnumerable<iPrintCommand> bb )
        {
            yield return c0;
            foreach( var b in bb )
                yield return b;
        }
        public CommandBatch( iPrintCommand c0, IEnumerable<iPrintCommand> batch ) { commands = CommandBatch.batch(c0,batch); }

        public CommandBatch( IEnumerable<iPrintCommand> batch ) { commands = batch; }

        /// <summary>
        /// Awaits each command before starting the next one. Returns false as soon as one fails,
        /// skipping the rest. An empty batch returns true.
        /// </summary>
        async Task<bool> iPrintCommand.exec( iPrintContext context )
        {
            foreach( var b in commands )
                if( !await b.exec( context ) )
                    return false;
            return true;
        }
    }
}
