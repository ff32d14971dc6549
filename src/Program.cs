/*
 * Runs one update check through ApplicationUpdater and turns the outcome into an exit code: 0 when
 * the check completes, 1 after printing an exception's message.
 */
using System;
using System.Threading.Tasks;

namespace SelfUpdater
{
    public static class Program
    {
        public static async Task<int> Main()
        {
            try
            {
                ApplicationUpdater updater = new ApplicationUpdater();

                await updater.CheckForUpdateAsync();

                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);

                return 1;
            }
        }
    }
}
