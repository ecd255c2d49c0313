// Stand-in for the ITP COM library (ITPLib) and for the target CPU behind the XDP probe: not the real thing.
// It keeps only the members AutomateBWD calls and answers the commands that AutomateBWD's own code names.
using System;
using System.Collections.Generic;
using System.IO;

namespace ITPLib
{
    public interface ApiItp
    {
        void put_Command(string command);
        void IsItpReady(out bool isReady);
        void get_Output(out string output);
    }

    public class ApiItpClass : ApiItp
    {
        private readonly List<string> output = new List<string>();
        private bool running = true;

        /// <summary>Runs each line of the text; commands run to the end before this returns.</summary>
        public void put_Command(string command)
        {
            foreach (string line in command.Split('\n'))
            {
                Run(line);
            }
        }

        public void IsItpReady(out bool isReady)
        {
            isReady = true;
        }

        /// <summary>Hands back all that was answered since the last call and empties the buffer.</summary>
        public void get_Output(out string output)
        {
            output = string.Join(Environment.NewLine, this.output);
            this.output.Clear();
        }

        private void Run(string command)
        {
            string line = command.Trim();
            if (line.Length == 0)
            {
                return;
            }
            // include "<path>" [nolog]: the quotes split the line into the command, the path and the rest.
            string[] include = line.Split('"');
            if (include.Length == 3 && include[0].Trim() == "include" && (include[2].Trim() == "" || include[2].Trim() == "nolog"))
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(include[1]);
                }
                catch (Exception ex)
                {
                    Answer("Error: cannot read script file \"" + include[1] + "\": " + ex.Message);
                    return;
                }
                foreach (string scriptLine in lines)
                {
                    Run(scriptLine);
                }
            }
            else if (line == "isrunning")
            {
                Answer(running.ToString());
            }
            else if (line == "halt")
            {
                running = false;
                Answer("Target halted");
            }
            else if (line == "pulsepwrgood")
            {
                running = true;
            }
            else
            {
                Answer("Error: unknown command \"" + line + "\"");
            }
        }

        /// <summary>Buffers an answer line and shows it on standard output, standing in for the ITP console window.</summary>
        private void Answer(string line)
        {
            output.Add(line);
            Console.WriteLine(line);
        }
    }
}
