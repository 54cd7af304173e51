using System;
using System.Windows.Forms;

namespace TelviRelExample
{
    // Plays the COM container's part: puts the control on a form and drives it through ITelviRel only.
    // Usage: TelviRelExample <report> [<dsn> <user> <password>]
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var control = new TelviRel.TelviRel { Dock = DockStyle.Fill };
            var form = new Form { Width = 800, Height = 600 };
            form.Controls.Add(control);

            TelviRel.ITelviRel report = control;
            form.Shown += (sender, e) =>
            {
                // Logon is set only when DSN, user and password are all given; otherwise the
                // report is read with no ODBC logon.
                if (args.Length >= 4)
                    report.SetODBCLogonInfo(args[1], args[2], args[3]);

                report.ShowReport(args[0]);
                form.Text = "TelviRel - " + report.GetReportFilePath();
            };

            Application.Run(form);
        }
    }
}
