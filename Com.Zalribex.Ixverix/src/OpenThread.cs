/*
 * Runs the subclass's run on a thread created at the first start; calling start again throws
 * ThreadStateException.
 */
using System.Threading;

namespace Com.Zalribex.Ixverix
{
    public abstract class OpenThread
    {
        private Thread thread = null;

        public abstract void run();

        public void start()
        {
            if (thread == null)
                thread = new Thread(run);
            thread.Start();
        }
    }
}
