/*
 * Runs xUnit tests against the TelviRel control through an ODBC data source. The control sits on a
 * shown form and is called through ITelviRel. The static constructor rebuilds the tables `many`
 * and `empty` once per run. Each test instance gets its own temporary folder, where ReportFile
 * writes report files with one table name a line; Dispose removes the folder. Side effects are
 * checked from outside the control: NewPrintJob looks for the one new PDF in the shared printer
 * folder, and CloseDialogs answers modal dialogs from a timer while the action blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Microsoft.Win32;

using Xunit;

namespace TelviRel.Tests
{
    // Drives the control as a COM container does: on a form, through ITelviRel. Needs `bash setup.sh` first.
    public class TelviRelTests : IDisposable
    {
        /// <summary>
        /// These must match a data source and login that the database accepts; LogOn passes all
        /// three through SetODBCLogonInfo.
        /// </summary>
        private const string Dsn = "TelviRel";
        private const string User = "telvirel";
        private const string Password = "telvirel";

        /// <summary>
        /// Each test instance gets a fresh random folder, so report and PDF files can't collide
        /// across tests; Dispose deletes it with its contents.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly TelviRel _control = new TelviRel { Dock = DockStyle.Fill };
        private readonly Form _form = new Form();

        /// <summary>
        /// Recreates `many` with the rows 1 to 45 and `empty` with none, so the counts the tests
        /// expect hold on every run; `customers` is not created here and must already exist.
        /// </summary>
        static TelviRelTests()
        {
            using (var connection = new OdbcConnection($"DSN={Dsn};UID={User};PWD={Password}"))
            using (var command = new OdbcCommand("DROP TABLE IF EXISTS many, empty; CREATE TABLE many AS SELECT n FROM generate_series(1, 45) n; CREATE TABLE empty (n int)", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public TelviRelTests()
        {
            _form.Controls.Add(_control);
            // CloseDialogs skips this form by reference when scanning Application.OpenForms, so
            // the shown host form is never taken for a dialog.
            _form.Show();
        }

        private ITelviRel Report => _control;

        /// <summary>
        /// Reaches the viewer as the control's first child; Single throws unless the viewer holds
        /// exactly one TextBox.
        /// </summary>
        private string ViewerText => _control.Controls[0].Controls.OfType<TextBox>().Single().Text;

        public void Dispose()
        {
            _form.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ShowReport_ShowsTheRecordsReadThroughTheDsn()
        {
            string file = ReportFile("customers");
            LogOn();
            Report.ShowReport(file);

            Assert.Contains("Carla Bianchi Roma", ViewerText);
            Assert.Equal(file, Report.GetReportFilePath());
        }

        [Fact]
        public void OdbcLogon_ReachesEveryTableUntilCleared()
        {
            // Two lines make two tables, so the logon must reach both: 48 records means
            // `customers` gives 3 beside the 45 of `many`.
            string file = ReportFile("customers", "many");
            Report.SetHandleErrors(true);

            Report.SetODBCLogonInfo(Dsn, User, "wrong");
            Report.ShowReport(file);
            Assert.NotEqual(0, Report.GetLastErrorCode());
            Assert.Contains("password authentication failed", Report.GetLastErrorMessage());

            LogOn();
            Report.ShowReport(file);
            Assert.Equal(0, Report.GetLastErrorCode());
            Assert.Equal(48, Report.GetNumberOfRecordRead());

            // Once cleared, the tables get no credentials, so reading fails again.
            Report.ClearODBCLogonInfo();
            Report.ShowReport(file);
            Assert.NotEqual(0, Report.GetLastErrorCode());
        }

        [Fact]
        public void Figures_AreComputedFromTheRecordsRead()
        {
            LogOn();

            Report.ShowReport(ReportFile("many"));
            // 45 records at 20 a page make pages of 20, 20 and 5, so 3 pages, and every record
            // read counts as selected.
            Assert.Equal(new[] { 3, 45, 45 }, new[] { Report.GetNumberOfPages(), Report.GetNumberOfRecordRead(), Report.GetNumberOfRecordSelected() });
            Assert.True(Report.ReportHasRecords());

            Report.ShowReport(ReportFile("empty"));
            // An empty table still gives one page, because the page loop runs once while `first`
            // is 0 and adds an empty page.
            Assert.Equal(new[] { 1, 0, 0 }, new[] { Report.GetNumberOfPages(), Report.GetNumberOfRecordRead(), Report.GetNumberOfRecordSelected() });
            Assert.False(Report.ReportHasRecords());
        }

        [Fact]
        public void SaveReportAsPdf_WritesThePagesAndRecords()
        {
            string pdf = Path.Combine(_folder, "many.pdf");
            LogOn();
            Report.SaveReportAsPdf(ReportFile("many"), pdf);

            Assert.Equal(3, CountPages(pdf));
            // WritePdf leaves content streams uncompressed, so the last record of `many` shows up
            // as the literal `(45) Tj` text operator.
            Assert.Contains("(45) Tj", File.ReadAllText(pdf));
        }

        [Fact]
        public void PrintReport_SendsThePagesToThePrinter()
        {
            LogOn();

            // There is no CloseDialogs here, so with false the call must return without a modal
            // dialog waiting for an answer.
            Assert.Equal(3, CountPages(NewPrintJob(() => Report.PrintReport(ReportFile("many"), false))));

            // With true, the one print dialog is answered OK; its FromPage and ToPage stay 0,
            // which prints all pages, and an empty report still gives one page.
            string job = NewPrintJob(() => Assert.Single(CloseDialogs(DialogResult.OK, () => Report.PrintReport(ReportFile("empty"), true))));
            Assert.Equal(1, CountPages(job));
        }

        [Fact]
        public void Viewer_StartsAsDesignedAndFollowsEachCall()
        {
            var hidden = new[] { "CloseButton", "CopyButton", "GroupTreeButton", "Logo", "ParameterPanelButton" };
            var shown = new[] { "ExportButton", "GotoPageButton", "PageNavigateButtons", "PrintButton", "RefreshButton", "TextSearchButton", "ZoomButton" };

            foreach (string name in hidden.Concat(shown))
            {
                // Methods are found by name, so each of the twelve names needs a GetShow and
                // SetShow pair on ITelviRel; otherwise GetMethod returns null and Invoke throws.
                bool initial = (bool)typeof(ITelviRel).GetMethod("GetShow" + name).Invoke(Report, null);
                Assert.Equal(shown.Contains(name), initial);

                typeof(ITelviRel).GetMethod("SetShow" + name).Invoke(Report, new object[] { !initial });
                Assert.Equal(!initial, (bool)typeof(ITelviRel).GetMethod("GetShow" + name).Invoke(Report, null));
            }

            var progress = _control.Controls[0].Controls.OfType<ProgressBar>().Single();
            Assert.False(progress.Visible);
            Report.ShowProgressAnimation(true);
            Assert.True(progress.Visible);
        }

        [Fact]
        public void ViewerErrors_AreRecordedAndShownOnlyWhenUnhandled()
        {
            string file = ReportFile("nosuchtable");
            LogOn();

            Report.SetHandleErrors(true);
            // With HandleErrors on, the failure on the missing table is recorded for
            // GetLastErrorMessage and no message box opens.
            Assert.Empty(CloseDialogs(DialogResult.OK, () => Report.ShowReport(file)));
            Assert.Contains("nosuchtable", Report.GetLastErrorMessage());

            Report.SetHandleErrors(false);
            Report.ClearReport();
            // With HandleErrors off, the same failure opens exactly one message box, which the
            // timer answers.
            Assert.Single(CloseDialogs(DialogResult.OK, () => Report.ShowReport(file)));
            Assert.False(Report.GetHandleErrors());
        }

        [Fact]
        public void ClearReport_EmptiesTheViewerAndClosesTheReport()
        {
            LogOn();
            Report.SetHandleErrors(true);

            Report.ShowReport(ReportFile("customers"));
            Assert.NotEmpty(ViewerText);
            Report.ClearReport();
            Assert.Empty(ViewerText);
            Assert.Equal(string.Empty, Report.GetReportFilePath());
            Assert.False(Report.ReportHasRecords());

            Report.ShowReport(ReportFile("nosuchtable"));
            Assert.NotEqual(0, Report.GetLastErrorCode());
            Report.ClearReport();
            // ClearReport also resets the last error, to code 0 and a null message.
            Assert.Equal(0, Report.GetLastErrorCode());
            Assert.Null(Report.GetLastErrorMessage());

            // A missing file isn't recorded like a bad table: it throws out of ShowReport even
            // with HandleErrors on, and no path is kept.
            Assert.Throws<FileNotFoundException>(() => Report.ShowReport(Path.Combine(_folder, "missing.rpt")));
            Assert.Equal(string.Empty, Report.GetReportFilePath());
        }

        [Fact]
        public void ComRegistration_AddsAndRemovesTheControlKeys()
        {
            const string key = @"CLSID\{9FF0E49F-CE00-4D1F-9592-814B8283A657}";
            // InprocServer32 is created beforehand so RegisterClass has a key to write CodeBase
            // into; the finally block removes the whole tree even if an assertion fails.
            Registry.ClassesRoot.CreateSubKey(key + @"\InprocServer32").Close();

            try
            {
                TelviRel.RegisterClass(@"HKEY_CLASSES_ROOT\" + key);
                Assert.NotNull(Registry.ClassesRoot.OpenSubKey(key + @"\Control"));
                Assert.Equal(typeof(TelviRel).Assembly.CodeBase, Registry.ClassesRoot.OpenSubKey(key + @"\InprocServer32").GetValue("CodeBase"));

                TelviRel.UnregisterClass(@"HKEY_CLASSES_ROOT\" + key);
                Assert.Null(Registry.ClassesRoot.OpenSubKey(key + @"\Control"));
                // GetValue runs on the reopened key, so UnregisterClass must leave InprocServer32
                // in place and remove only its CodeBase value and the Control key.
                Assert.Null(Registry.ClassesRoot.OpenSubKey(key + @"\InprocServer32").GetValue("CodeBase"));
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(key);
            }
        }

        private void LogOn() => Report.SetODBCLogonInfo(Dsn, User, Password);

        /// <summary>
        /// Matches `/Type /Page` but not `/Type /Pages`, so the page-tree node isn't counted as a
        /// page.
        /// </summary>
        private static int CountPages(string pdf) => Regex.Matches(File.ReadAllText(pdf), @"/Type\s*/Page\b(?!s)").Count;

        /// <summary>
        /// The printer folder is shared and never emptied, so the file list is compared before and
        /// after rather than counted, and exactly one new file must appear.
        /// </summary>
        private static string NewPrintJob(Action print)
        {
            string printer = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "printer")).FullName;
            var before = Directory.GetFiles(printer);
            print();
            return Assert.Single(Directory.GetFiles(printer).Except(before));
        }

        // Answers each dialog that the action opens, as a person would, and returns them.
        private List<Form> CloseDialogs(DialogResult result, Action action)
        {
            var dialogs = new List<Form>();

            // A WinForms timer ticks on the UI thread, and it can do so during action only because
            // the modal dialog keeps pumping messages; setting DialogResult closes that modal
            // form.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Forms already answered are skipped, so a dialog that is still closing isn't
                    // counted twice on a later tick.
                    foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != _form && form.Visible && !dialogs.Contains(form)).ToList())
                    {
                        dialogs.Add(dialog);
                        dialog.DialogResult = result;
                    }
                };
                timer.Start();
                action();
            }

            return dialogs;
        }

        private string ReportFile(params string[] tables)
        {
            // The file is named after its first table, so two calls with the same first table
            // overwrite one file.
            string file = Path.Combine(_folder, tables[0] + ".rpt");
            File.WriteAllLines(file, tables);
            return file;
        }
    }
}
