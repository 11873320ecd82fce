/*
 * Runs an action on the thread pool and waits up to a time budget for it to finish, returning
 * whether it did; exceptions from the action are swallowed inside the task.
 */
using System.Threading.Tasks;

namespace Markdly.Services;

public static class ShutdownWork
{
    public static bool RunOffUiThread(Action work, TimeSpan budget)
    {
        ArgumentNullException.ThrowIfNull(work);

        Task task;
        try
        {
            task = Task.Run(() =>
            {
                try
                {
                    work();
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
            return false;
        }

        // A zero or negative budget means no waiting at all.
        if (budget <= TimeSpan.Zero)
            return task.IsCompleted;

        try
        {
            return task.Wait(budget);
        }
        catch (Exception)
        {
            return true;
        }
    }
}
