/*
 * HandleErrors adds a continuation that runs only when the task faults, so task failures reach
 * ClientErrorHandler.
 */
using System;
using System.Threading.Tasks;

namespace LANDETRO.DebuglogViewer
{
    public static class TaskExtensions
    {
        public static Task HandleErrors(this Task task)
        {
            return task.ContinueWith(
                antecedent =>
                {
                    // Exception is an AggregateException, and each inner error gets its own log
                    // entry and message box.
                    foreach (var error in antecedent.Exception.InnerExceptions)
                    {
                        ClientErrorHandler.Current.Handle(error);
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);
            }
    }
}
