/*
 * Runs a batch of command lines as child processes, with a limit on how many run at once, then
 * folds their exit codes into one batch result code. Main builds the object. The constructor turns
 * each argument that is neither numeric nor the trailing xml ruleset into a Process, loads
 * optional exit-code lists from that ruleset and starts the first wave. WaitForCompletion then
 * polls every five seconds, starting more children as the Exited handler marks earlier ones
 * COMPLETED in the shared status dictionary. Each exit code is classified by the ruleset lists or
 * by zero versus nonzero, and AggregateReturnCodes reduces them to the single code that Main
 * prints and returns.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ElredorEPLibrary;

namespace QuavoVel
{
    class StartProcess
    {
        /// <summary>
        /// Lifecycle of one child: the constructor adds it as NOT_STARTED, StartNextProcess moves
        /// it to IN_PROGRESS, and process_Exited moves it to COMPLETED. WaitForCompletion loops
        /// until no entry is in either of the first two states.
        /// </summary>
        private enum ProcessStatus
        {
            NOT_STARTED,
            IN_PROGRESS, 
            COMPLETED
        }

        /// <summary>
        /// Batch result codes returned as this program's exit code; their values match the
        /// ReturnCode members of the same names.
        /// </summary>
        private const int ARGUMENT_MISSING = -9002;
        private const int PROCESS_START_FAILED = -9001;
        private const int ALL_SUCCEEDED = 9000;
        private const int ALL_FAILED = 9001;
        private const int ALL_PARTIALLY_SUCCEEDED = 9002;
        private const int SOME_FAILED = 9003;
        private const int SOME_PARTIALLY_SUCCEEDED = 9004;

        /// <summary>
        /// Upper bound on children running at once. It comes from the first argument or, when that
        /// is not a positive integer, equals the number of commands so all start together.
        /// </summary>
        private readonly int numConcurrentProcs = -1;
        private readonly string configurationPath = string.Empty;
        /// <summary>
        /// Written by the polling thread and by the Exited handler, which can run on another
        /// thread. TryUpdate with an expected old value only lets a status move one step forward.
        /// </summary>
        private readonly ConcurrentDictionary<Process, ProcessStatus> statusByProcess = new ConcurrentDictionary<Process, ProcessStatus>();

        /// <summary>
        /// Exit codes read from the ruleset file. These lists stay empty when no ruleset is given
        /// or it fails before any codes are added, leaving only the zero/nonzero rule.
        /// </summary>
        private readonly List<int> FailureCodes = new List<int>();
        private readonly List<int> PartialSuccessCodes = new List<int>();
        private readonly List<int> SuccessCodes = new List<int>();
        /// <summary>
        /// Keeps commands in argument order, so StartNextProcess launches them in that order, which
        /// the dictionary alone does not guarantee.
        /// </summary>
        private readonly List<Process> ProcessList = new List<Process>();
        private readonly XmlDocument Ruleset = new XmlDocument();
       
        static int Main(string[] args)
        {
            // Overwritten on every path.
            int retVal = ALL_FAILED;

            if(args.Length == 0)
            {
                retVal = ARGUMENT_MISSING;
            }
            else
            {
                try
                {
                    // Construction already starts the first processes, and the wait starts the
                    // rest, so an exception from launching any command lands in this catch.
                    StartProcess startProc = new StartProcess(args);
                    retVal = startProc.WaitForCompletion();            
                }
                catch (Exception createException)
                {
                    Console.WriteLine(createException.Message);
                    retVal = PROCESS_START_FAILED;
                }
            }

            // Prints a summary for the code. The default branch prints the same text as
            // ALL_FAILED.
            switch (retVal)
            {
                case ARGUMENT_MISSING:
                    {
                        Console.WriteLine("Usage: [num concurrent processes] [command line] ... [ruleset xml file]");
                        break;
                    }
                case PROCESS_START_FAILED:
                    {
                        Console.WriteLine("A command failed to start");
                        break;
                    }
                case ALL_SUCCEEDED:
                    {
                        Console.WriteLine("All commands completed successfully");
                        break;
                    }
                case ALL_FAILED:
                    {
                        Console.WriteLine("All commands failed");
                        break;
                    }
                case ALL_PARTIALLY_SUCCEEDED:
                    {
                        Console.WriteLine("All commands partially succeeded");
                        break;
                    }
                case SOME_FAILED:
                    {
                        Console.WriteLine("Some commands failed");
                        break;
                    }
                case SOME_PARTIALLY_SUCCEEDED:
                    {
                        Console.WriteLine("Some commands partially succeeded");
                        break;
                    }
                default:
                    {
                        Console.WriteLine("All commands failed");
                        break;
                    }
            }

            return retVal;
        }

        private StartProcess(string[] args)
        {
            // The configuration path is built from the entry assembly's directory, not the working
            // directory, using a backslash separator.
            string directoryPath = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
            configurationPath = directoryPath + @"\EPBatchFacility.xml";
            ConfigurationManager.Instance.Initialize(configurationPath);

            foreach (string commandLine in args)
            {
                int num;

                // Numeric arguments are skipped wherever they appear, so the concurrency count
                // never becomes a process.
                if (Int32.TryParse(commandLine, out num))
                    continue;

                // An argument is skipped when the last argument ends with it and it ends in .xml.
                // With last argument rules.xml, the argument rules.xml itself is skipped.
                if (args[args.Length - 1].EndsWith(commandLine) && commandLine.EndsWith(".xml"))
                    continue;

                string filename = commandLine.Trim();
                string argument = string.Empty;

                // The command is split at the first space into executable and argument text. For
                // "tool.exe -a 1", TrimStart strips leading characters belonging to tool.exe and
                // stops at the space, giving Arguments "-a 1".
                if (commandLine.Contains(" "))
                {
                    String[] splitargs = commandLine.Trim().Split(' ');
                    filename = splitargs[0].Trim();
                    argument = commandLine.TrimStart(filename.ToCharArray()).Trim();
                }

                Process proc = new Process();
                proc.StartInfo.FileName = filename;
                proc.StartInfo.Arguments = argument;
                proc.StartInfo.CreateNoWindow = true;
                // UseShellExecute must be false for RedirectStandardOutput to work, so FileName is
                // launched directly as an executable.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                // Without EnableRaisingEvents, Exited never fires, statuses stay IN_PROGRESS and
                // WaitForCompletion never returns.
                proc.EnableRaisingEvents = true;

                proc.Exited += new EventHandler(process_Exited);
                proc.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);

                // Each Process is a new object compared by reference, so TryAdd succeeds even when
                // two arguments repeat the same command line.
                statusByProcess.TryAdd(proc, ProcessStatus.NOT_STARTED);
                ProcessList.Add(proc);
            }

            int numProcs;

            // Only the first argument sets the limit. Zero or a negative value falls back to the
            // command count; for example "0 a.exe b.exe" gives 2.
            if (Int32.TryParse(args[0], out numProcs) && numProcs > 0)
            {
                numConcurrentProcs = numProcs;
            }
            else
            {
                numConcurrentProcs = statusByProcess.Keys.Count;
            }


            // A ruleset is read only when the last argument ends in .xml. A load error is printed
            // and the batch still runs, keeping any codes LoadStatusCodes added before the error.
            if (args[args.Length - 1].EndsWith(".xml"))
            {
                string fileName = args[args.Length - 1];

                XmlReader xRead = null;
                try
                {
                    FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // CloseInput makes closing the reader close the file too, also in the catch.
                    xRead = XmlReader.Create(fs, new XmlReaderSettings { CloseInput = true });

                    Ruleset = new XmlDocument();
                    Ruleset.Load(xRead);

                    LoadStatusCodes();

                    xRead.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error reading ruleset file: " + ex.Message);

                    if (xRead != null)
                        xRead.Close();
                }
            }


            // Starts the first wave; later processes are started from WaitForCompletion's polling
            // loop.
            StartNextProcess();
        }

        /// <summary>
        /// The checks are ordered: ARGUMENT_MISSING wins, then a uniform outcome, then any failure.
        /// For example, [success, failure] and [failure, partial] give SOME_FAILED, and [success,
        /// partial] gives SOME_PARTIALLY_SUCCEEDED.
        /// </summary>
        private int AggregateReturnCodes(List<ReturnCode> returnValues)
        {
            if (returnValues.Contains(ReturnCode.ARGUMENT_MISSING))
            {
                return ARGUMENT_MISSING;
            }
            else if (returnValues.TrueForAll(Succeeded))
            {
                return ALL_SUCCEEDED;
            }
            else if (returnValues.TrueForAll(Failed))
            {
                return ALL_FAILED;
            }
            else if (returnValues.TrueForAll(PartiallySucceeded))
            {
                return ALL_PARTIALLY_SUCCEEDED;
            }
            else if (returnValues.Contains(ReturnCode.ALL_FAILED))
            {
                return SOME_FAILED;
            }
            else
            {
                return SOME_PARTIALLY_SUCCEEDED;
            }
        }

        private static bool Succeeded(ReturnCode code)
        {
            return code == ReturnCode.ALL_SUCCEEDED;
        }

        private static bool Failed(ReturnCode code)
        {
            return code == ReturnCode.ALL_FAILED;
        }

        private static bool PartiallySucceeded(ReturnCode code)
        {
            return code == ReturnCode.ALL_PARTIALLY_SUCCEEDED;
        }

        private void LoadStatusCodes()
        {
            // The root element must be StartProcess; otherwise the indexer yields null and the
            // chained lookup throws, which the constructor's catch reports. Each child of a list
            // must be an element whose text converts to an integer, or the cast or Convert throws.
            XmlElement successCodeParent = Ruleset["StartProcess"]["Success"];

            if (successCodeParent != null)
            {
                foreach (XmlElement successCodeNode in successCodeParent.ChildNodes)
                {
                    SuccessCodes.Add(Convert.ToInt32(successCodeNode.InnerText));
                }
            }

            XmlElement failureCodeParent = Ruleset["StartProcess"]["Failure"];

            if (failureCodeParent != null)
            {
                foreach (XmlElement failureCodeNode in failureCodeParent.ChildNodes)
                {
                    FailureCodes.Add(Convert.ToInt32(failureCodeNode.InnerText));
                }
            }

            XmlElement partialSuccessCodeParent = Ruleset["StartProcess"]["PartialSuccess"];

            if (partialSuccessCodeParent != null)
            {
                foreach (XmlElement partialCodeNode in partialSuccessCodeParent.ChildNodes)
                {
                    PartialSuccessCodes.Add(Convert.ToInt32(partialCodeNode.InnerText));
                }
            }
        }

        private void StartNextProcess()
        {
            // Counts running children and fills the free slots, each pass of the for loop taking
            // the first NOT_STARTED process in argument order. With a limit of 2 and one child
            // IN_PROGRESS, one process starts. Extra passes beyond the waiting commands find
            // nothing.
            if (statusByProcess.Values.Contains(ProcessStatus.NOT_STARTED))
            {
                int currentProcs = 0;
                foreach (ProcessStatus status in statusByProcess.Values)
                {
                    if (status == ProcessStatus.IN_PROGRESS)
                    {
                        currentProcs++;
                    }
                }

                for (int procsToStart = 0; procsToStart < numConcurrentProcs - currentProcs; procsToStart++)
                {
                    foreach (Process process in ProcessList)
                    {
                        if (statusByProcess[process] == ProcessStatus.NOT_STARTED)
                        {
                            // start the process
                            statusByProcess.TryUpdate(process, ProcessStatus.IN_PROGRESS, ProcessStatus.NOT_STARTED);
                            // The status was set to IN_PROGRESS before Start, so an early Exited
                            // event still finds the expected old value and records COMPLETED.
                            process.Start();
                            // BeginOutputReadLine must follow Start. Output lines then arrive
                            // asynchronously through process_OutputDataReceived.
                            process.BeginOutputReadLine();
                            break;
                        }
                    }
                }
            }
        }

        private int WaitForCompletion()
        {
            List<ReturnCode> returnValues = new List<ReturnCode>();

            // With no runnable commands, for example when only a count and an xml path were given,
            // this single entry makes the batch report ARGUMENT_MISSING and the usage line.
            if (statusByProcess.Count == 0)
            {
                returnValues.Add(ReturnCode.ARGUMENT_MISSING);
            }
            else
            {
                // Polls every five seconds, so a freed slot can sit idle for up to five seconds
                // before the next command starts.
                while (statusByProcess.Values.Contains(ProcessStatus.IN_PROGRESS) || statusByProcess.Values.Contains(ProcessStatus.NOT_STARTED))
                {
                    System.Threading.Thread.Sleep(5000);
                    StartNextProcess();
                }

                // The report follows dictionary enumeration order, not argument order. Every child
                // has exited by now, so ExitTime and ExitCode are available.
                foreach (Process proc in statusByProcess.Keys)
                {
                    Console.Write("        PID: " + proc.Id.ToString() + "\r\n");
                    Console.Write("    Command: " + proc.StartInfo.FileName + "\r\n");
                    Console.Write("  Arguments: " + proc.StartInfo.Arguments + "\r\n");
                    Console.Write("    Started: " + proc.StartTime.ToShortDateString() + " " + proc.StartTime.ToShortTimeString() + "\r\n");
                    Console.Write("      Ended: " + proc.ExitTime.ToShortDateString() + " " + proc.ExitTime.ToShortTimeString() + "\r\n");
                    Console.Write("Return Code: " + proc.ExitCode.ToString() + "\r\n");
                    Console.Write(" \r\n");

                    // explicitly defined Success, PartialSuccess, and Failure code outcomes 
                    if (PartialSuccessCodes.Contains(proc.ExitCode))
                    {
                        returnValues.Add(ReturnCode.ALL_PARTIALLY_SUCCEEDED);
                        continue;
                    }

                    // The lists are checked in order, so a code listed under both PartialSuccess
                    // and Success counts as partial, and one listed under both Success and Failure
                    // counts as success.
                    if (SuccessCodes.Contains(proc.ExitCode))
                    {
                        returnValues.Add(ReturnCode.ALL_SUCCEEDED);
                        continue;
                    }
                    if (FailureCodes.Contains(proc.ExitCode))
                    {
                        returnValues.Add(ReturnCode.ALL_FAILED);
                        continue;
                    }

                    // undefined exit codes. If 0, then Success, otherwise Failure
                    if (proc.ExitCode == 0)
                    {
                        returnValues.Add(ReturnCode.ALL_SUCCEEDED);
                        continue;
                    }
                    else
                    {
                        returnValues.Add(ReturnCode.ALL_FAILED);
                        continue;
                    } 
                }
            }
            return AggregateReturnCodes(returnValues);
        }

        /// <summary>
        /// Per-process outcomes reuse the ALL_ names; the numeric values mirror the integer
        /// constants at the top of the class.
        /// </summary>
        private enum ReturnCode
        {
            ARGUMENT_MISSING = -9002,
            PROCESS_START_FAILED = -9001,
            ALL_SUCCEEDED = 9000,
            ALL_FAILED = 9001,
            ALL_PARTIALLY_SUCCEEDED = 9002,
            SOME_FAILED = 9003,
            SOME_PARTIALLY_SUCCEEDED = 9004
        }

        /// <summary>
        /// May run on a thread other than the polling loop. The expected old value lets only an
        /// IN_PROGRESS entry become COMPLETED.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            statusByProcess.TryUpdate((Process)sender, ProcessStatus.COMPLETED, ProcessStatus.IN_PROGRESS);
        }

        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of the output stream and is skipped along with empty lines.
            // Each printed line is prefixed with the child's process id.
            if (!string.IsNullOrEmpty(e.Data))
            {
                Process outputProc = (Process)sender;
                Console.WriteLine("[" + outputProc.Id.ToString() + "] " + e.Data); 
            }
        }
    }
}
