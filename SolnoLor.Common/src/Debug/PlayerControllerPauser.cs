/*
 * Keeps one static, process-wide list of pausable objects; pauseAll calls pause on each entry in
 * list order.
 */
using System.Collections.Generic;

namespace SolnoLor.Common.Debug
{
    public class PlayerControllerPauser
    {
        public static List<IPausable> Pausables = new List<IPausable>();

        public static void pauseAll()
        {
            foreach (IPausable pausable in Pausables)
            {
                pausable.pause();
            }
        }
    }
}
