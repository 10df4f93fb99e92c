using System;
using System.Windows.Forms;
using WeltaDor.Sudoku;

namespace WeltaDor.Sudoku {
    public class Program {
        static int Main(string[] args) {
            int exitCode = 0;

            string prm = "";
            if (args.Length > 0)
            {
                // The parameter is upper-cased, so both "u" and "U" select the remove-rule path.
                prm = args[0].ToUpper();
            }

            SMSParser sms = new SMSParser(prm);

            // Always returns 0. The parser's ExitCode is not read here.
            return exitCode;
        }
    }
}
