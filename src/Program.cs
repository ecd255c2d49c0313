/*
 * Drives an ITPLib ApiItp object from the command line, sending command text to it and optionally
 * saving its output to a file. Main picks a mode from args[0]: "cmd" joins arguments into one
 * command, and "script" sends an include of a file path; both end by sending an empty line. Every
 * send or read first goes through launchITP, which creates the shared apiITP object on first use
 * and then polls IsItpReady. Output is read and discarded before a command is sent, then read
 * again afterwards.
 */
using System;
using System.Linq;
using ITPLib;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace AutomateBWD
{
    class Program
    {

        /// <summary>
        /// Stays null until launchITP creates it; exitITP sets it back to null so the next launch
        /// builds a new one.
        /// </summary>
        ApiItp apiITP = null;
        /// <summary>
        /// Runs on a worker thread so that launchITP can stop waiting on the constructor with a
        /// Join timeout.
        /// </summary>
        private void threadedITPHandle()
        {
            apiITP = new ITPLib.ApiItpClass();
        }
        private void launchITP()
        {
            if (apiITP == null)
            {
                Thread launchThread = new Thread(new ThreadStart(threadedITPHandle));
                launchThread.Start();
                launchThread.Join(9000); //wait up to 9 secs for thread to execute else continue.
                // If creation has not finished within 9 seconds, every process named "itp" is
                // killed, with a 9 second pause after each one, and creation is retried with a 3
                // second wait.
                if (apiITP == null)
                {
                    Process[] itpProc = Process.GetProcessesByName("itp");
                    foreach (Process proc in itpProc)
                    {
                        proc.Kill();
                        Thread.Sleep(9000);
                    }
                    launchThread = new Thread(new ThreadStart(threadedITPHandle));
                    launchThread.Start();
                    launchThread.Join(3000); //wait up to 3 secs for thread to execute else continue.
                }

                try
                {
                    // If apiITP is still null here, this call fails and is reported as a launch
                    // error.
                    ItpWaitTilReady();
                }
                catch
                {
                    throw new Exception("Error Launching ITP make sure the XDP is connected");
                }
                Thread.Sleep(1000);
                apiITP.put_Command(NL);
            }
            else
            {
                // For an existing object, a failed readiness check leads to a new ApiItpClass
                // built directly on this thread, without any timeout.
                try {
                    ItpWaitTilReady();
                }
                catch (System.Exception) {
                    apiITP = new ITPLib.ApiItpClass();
                    try
                    {
                        ItpWaitTilReady();
                    }
                    catch
                    {
                        throw new Exception("Error Launching ITP make sure the XDP is connected");
                    }
                    Thread.Sleep(1000);
                    apiITP.put_Command(NL);
                }
            }
        }

        private void exitITP()
        {
            try
            {
                if (apiITP != null)
                {
                    apiITP.put_Command("exit" + NL);
                    apiITP = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Busy-polls with no delay or time limit until IsItpReady reports true; any exception is
        /// wrapped with this method's name.
        /// </summary>
        private void ItpWaitTilReady()
        {

            bool isReady = false;

            try
            {
                while (!isReady)
                {
                    apiITP.IsItpReady(out isReady);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("ItpWaitTilReady encountered an error: " + NL + ex.Message);
            }
        }
        private void threadedPut(Object cmd)
        {
            apiITP.put_Command((string)cmd);
        }

        private void ItpExecuteCmd(string cmd)
        {
            try
            {
                launchITP();

                // The command is only submitted once it ends with a newline, so "halt" is sent as
                // "halt" plus NL.
                if (!cmd.EndsWith(NL))
                {
                    cmd += NL;
                }

                apiITP.put_Command(cmd);
                ItpWaitTilReady();

            }
            catch (System.Exception ex)
            {
                throw new System.Exception("ItpExecuteCmd encountered and error: " + NL + ex.Message);
            }
        }

        /// <summary>
        /// Calls launchITP first, so it also works before any command has been sent.
        /// </summary>
        public string ItpGet()
        {
            string ret;
            try
            { launchITP();
                apiITP.get_Output(out ret);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("ItpGet encountered an error: " + NL + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Discards pending output, sends cmd and then an empty line, and returns the new output
        /// split on '\n'; lines may keep a trailing '\r', which is why ItpHalt trims them.
        /// </summary>
        private void ExecuteCommand(string cmd, ref string[] recBuf)
        {
            ItpGet();
            ItpExecuteCmd(cmd);
            ItpExecuteCmd(NL);
            recBuf = ItpGet().Split('\n');
        }

        /// <summary>
        /// Unlike the private overload, this one does not read back the output.
        /// </summary>
        public void ExecuteCommand(string cmd)
        {
            try
            {
                ItpGet();
                ItpExecuteCmd(cmd);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Execute cmd exception: " + ex.Message);
            }


        }


        private void ItpHalt()
        {
            string[] prevOut = null;
            try
            {
                ExecuteCommand("isrunning", ref prevOut);

                // Only a first output line of "true", ignoring case and whitespace, counts as
                // running; if halt then fails, pulsepwrgood is sent and halt is retried after 30
                // seconds.
                if (prevOut[0].Trim().ToLower() == "true")
                {
                    try
                    {
                        ExecuteCommand("halt", ref prevOut);
                    }
                    catch
                    {
                        apiITP.put_Command("pulsepwrgood" + NL);
                        Thread.Sleep(30000);
                        try { ExecuteCommand("halt", ref prevOut); }
                        catch
                        {
                            throw new System.Exception("Could not Halt the CPU");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("ItpHalt error: " + NL + ex.Message);
            }
        }

        static void Main(string[] args)
        {
            Program p = new Program();
            string cmdType = args[0];
            string cmd = "";
            string outFile = "";
            int n = args.Length;
            if (cmdType == "cmd")
            {
                outFile = args[1];
                p.ItpGet();

                // Skips args[2] and the last argument: for "cmd out.txt a halt b", n is 5, so only
                // args[3] is used and cmd becomes "halt ".
                for (int i = 3; i < n - 1; i++)
                {
                    cmd += args[i] + " ";
                }

                p.ExecuteCommand(cmd);
                // An output path of "0" means the output is not saved.
                if (outFile != "0")
                {
                    string outCurrent = p.ItpGet();
                    StreamWriter file = new StreamWriter(outFile);
                    file.WriteLine(outCurrent);
                    file.Close();
                }
            }
            else if (cmdType == "script")
            {
                
                outFile = args[1];
                p.ItpGet();
                // Here args[1] is the script path passed to include, not an output file.
                p.ExecuteCommand("include \""+outFile+"\" nolog");
            }

            // Runs for every mode, including an unknown args[0].
            p.ItpGet();
            p.ExecuteCommand(NL); //just to clear. next batch need empty prev and ready to execute.
        }

        static string NL = System.Environment.NewLine;
    }
}
