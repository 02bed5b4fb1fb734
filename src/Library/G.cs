using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Library
{
    // Shared helper of the satin programs: command-line parameters and the log file.
    public class G
    {
        private string name;
        private string logFile;

        public G(string name, string logFile, string path)
        {
            this.name = name;
            this.logFile = path + logFile;
        }

        // The folder of the running program.
        public static string getExecutablePath()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        // Each argument has the form name=value, and the value may hold '='. The table has a row
        // for each parameter: name, "o" (optional) or "m" (mandatory), default value, description.
        // An optional parameter that is not given gets its default; a mandatory one is left out.
        public static Dictionary<string, string> getParameters(string[] args, string[,] parameters)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            for (int i = 0; i < parameters.GetLength(0); i++)
            {
                string pname = parameters[i, 0];
                foreach (string arg in args)
                {
                    int pos = arg.IndexOf('=');
                    if (pos != -1 && arg.Substring(0, pos).Trim().ToLower() == pname.ToLower())
                        results[pname] = arg.Substring(pos + 1);
                }
                if (!results.ContainsKey(pname) && parameters[i, 1] == "o") results.Add(pname, parameters[i, 2]);
            }
            return results;
        }

        public void write_header(string text, Dictionary<string, string> parameters)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- " + name + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (text != "") sb.AppendLine(text);
            foreach (KeyValuePair<string, string> p in parameters)
                sb.AppendLine(p.Key + "=" + p.Value);
            File.AppendAllText(logFile, sb.ToString());
        }

        public void WriteLog(string message)
        {
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            Console.WriteLine(message);
        }
    }
}
