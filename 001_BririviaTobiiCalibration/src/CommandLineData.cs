/*
 * Turns the process's command-line switches /AutoClose and /Trial into two flags, each false
 * unless its switch appears.
 */
using System;

namespace Bririvia.TobiiCalibration
{
    class CommandLineData
    {
        private CommandLineData() { }

        public bool AutoClose { get; set; }
        public bool IsTrial { get; set; }

        public static CommandLineData Parse()
        {
            var ret = new CommandLineData();
            var args = Environment.GetCommandLineArgs();
            char[] sep = new char[] {':'};
            StringComparison comp = StringComparison.CurrentCultureIgnoreCase;

            foreach (string arg in args)
            {
                // Only text before the first colon is compared, so "/Trial:x" counts; an argument
                // made only of colons yields nothing and is skipped.
                string[] s= arg.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (s.Length == 0)
                {
                    continue;
                }
                // Case is ignored; unmatched arguments, such as the executable path, change
                // nothing.
                if (string.Compare(s[0], "/AutoClose", comp) == 0)
                {
                    ret.AutoClose = true;
                }
                if (string.Compare(s[0], "/Trial" ,comp) == 0)
                {
                    ret.IsTrial = true;
                }
            }

            return ret;
        }
    }
}
