using System;
using System.Windows.Forms;
using WeltaDor.Sudoku;

namespace WeltaDor.Sudoku {
    public class Program {
        static int Main(string[] args) {
            string prm = "";
            if (args.Length > 0)
            {
                // The parameter is upper-cased, so both "u" and "U" select the remove-rule path.
                prm = args[0].ToUpper();
            }

            SMSParser sms = new SMSParser(prm);

            // Returns the parser's ExitCode: -1 when the setup or a message failed.
            return sms.ExitCode;
        }
    }
}
