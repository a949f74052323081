// A short host that does WMI's part for the provider. It creates an
// AdminProvider, serves requests from standard input, one a line, and answers on standard
// output; the provider's trace goes to standard error.
using System;
using System.Diagnostics;

namespace Obrotro.UPM.Wmi.Example
{
    public static class Program
    {
        public static void Main()
        {
            // The true argument makes ConsoleTraceListener write to the error stream, so trace
            // lines never interleave with the answers.
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            // ReadLine returns null at end of input, which ends the loop and disposes the
            // provider.
            using (AdminProvider provider = new AdminProvider())
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Splitting at the first space only keeps spaces inside the argument:
                    // "ResetUpmProfile S-1,/tmp/my backups" gives the request "ResetUpmProfile"
                    // and rest "S-1,/tmp/my backups".
                    string[] words = line.Split(' ', 2);
                    string rest = words.Length > 1 ? words[1] : "";
                    // The task is looked up before the switch so the when clauses can test it; a
                    // rest that is empty or not a uint, such as "abc", leaves it null.
                    Task task = UInt32.TryParse(rest, out uint id) ? Task.GetInstance(id) : null;
                    switch (words[0])
                    {
                        case "ResetUpmProfile":
                            provider.ResetUpmProfile(rest);
                            break;
                        case "ResetRoamingProfile":
                            provider.ResetRoamingProfile(rest);
                            break;
                        // Cases are tried in order: "Task" alone lists every task, "Task 7" shows
                        // task 7 if it exists, and anything else falls through to the "No task"
                        // answer below.
                        case "Task" when rest == "":
                            foreach (Task each in Task.EnumerateTasks())
                            {
                                Show(each);
                            }
                            break;
                        case "Task" when task != null:
                            Show(task);
                            break;
                        case "Cancel" when task != null:
                            task.Cancel();
                            Console.WriteLine("Cancel {0} requested", task.TaskId);
                            break;
                        case "Task":
                        case "Cancel":
                            Console.WriteLine("No task {0}", rest);
                            break;
                        default:
                            Console.WriteLine("Unknown request: {0}", line);
                            break;
                    }
                }
            }
        }

        private static void Show(Task task)
        {
            Console.WriteLine("Task {0}: IsComplete={1} Result={2}", task.TaskId, task.IsComplete, task.Result);
        }
    }
}
