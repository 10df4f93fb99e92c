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
            exitCode = sms.ExitCode;

            // Returns the parser's ExitCode: -1 when the setup or a message failed.
            return exitCode;
        }
    }
}
