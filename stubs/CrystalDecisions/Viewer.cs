// A stand-in for the Crystal Reports runtime, which can't be had here: a viewer that shows a report's
// records page after page in a text box, and prints through WinForms' print dialog.
using System;
using System.Linq;
using System.Windows.Forms;

using CrystalDecisions.CrystalReports.Engine;

namespace CrystalDecisions.Windows.Forms
{
    /// <summary>
    /// This stub's enum has only None, while the Crystal Reports one also has GroupTree and
    /// ParameterPanel.
    /// </summary>
    public enum ToolPanelViewType
    {
        None
    }

    public delegate void ExceptionEventHandler(object source, ExceptionEventArgs e);

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public class CrystalReportViewer : UserControl
    {
        private readonly TextBox _pages = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee, Visible = false };
        private object _reportSource;

        public CrystalReportViewer()
        {
            Controls.Add(_pages);
            Controls.Add(_progress);
        }

        public event ExceptionEventHandler Error;

        public event ExceptionEventHandler HandleException;

        public int ActiveViewIndex { get; set; }

        public ToolPanelViewType ToolPanelView { get; set; }

        /// <summary>
        /// In this stub these Show flags are only stored and change nothing on screen, while the
        /// Crystal Reports viewer shows or hides the matching toolbar part.
        /// </summary>
        public bool ShowCloseButton { get; set; } = true;

        public bool ShowCopyButton { get; set; } = true;

        public bool ShowExportButton { get; set; } = true;

        public bool ShowGotoPageButton { get; set; } = true;

        public bool ShowGroupTreeButton { get; set; } = true;

        public bool ShowLogo { get; set; } = true;

        public bool ShowPageNavigateButtons { get; set; } = true;

        public bool ShowParameterPanelButton { get; set; } = true;

        public bool ShowPrintButton { get; set; } = true;

        public bool ShowRefreshButton { get; set; } = true;

        public bool ShowTextSearchButton { get; set; } = true;

        public bool ShowZoomButton { get; set; } = true;

        public object ReportSource
        {
            get => _reportSource;
            set
            {
                _reportSource = value;
                _pages.Clear();

                try
                {
                    if (value is ReportDocument document)
                        _pages.Text = string.Join(Environment.NewLine, document.Pages.SelectMany((records, i) => records.Prepend($"Page {i + 1}")));
                }
                catch (Exception exception)
                {
                    Raise(HandleException, exception);
                }
            }
        }

        public void PrintReport()
        {
            using (var dialog = new PrintDialog { AllowSomePages = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    var settings = dialog.PrinterSettings;
                    ((ReportDocument)_reportSource).PrintToPrinter(settings.Copies, settings.Collate, settings.FromPage, settings.ToPage);
                }
                catch (Exception exception)
                {
                    Raise(Error, exception);
                }
            }
        }

        public void ShowProgressAnimation(bool enabled)
        {
            _progress.Visible = enabled;
        }

        private void Raise(ExceptionEventHandler handler, Exception exception)
        {
            var e = new ExceptionEventArgs(exception);
            handler?.Invoke(this, e);

            if (!e.Handled)
                MessageBox.Show(this, exception.Message, "Crystal Report Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
