/*
 * Wraps a Crystal Reports viewer in a WinForms user control registered as an ActiveX control, so
 * COM hosts can show a report file, print it or export it to PDF. Every load goes through
 * OpenReport, which disposes any previous ReportDocument, loads the new file and applies the
 * stored ODBC connection to its tables. ShowReport, PrintReport and SaveReportAsPdf all start from
 * it. Viewer errors are captured as a last-error code and message, and SetHandleErrors decides the
 * Handled flag passed back to the viewer. The toolbar Get/Set methods pass straight through to the
 * viewer.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using CrystalDecisions.Windows.Forms;

using Microsoft.Win32;

namespace TelviRel
{
    [ComVisible(true)]
    [ProgId("TelviRel")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ITelviRel))]
    [Guid("9FF0E49F-CE00-4D1F-9592-814B8283A657")]
    public class TelviRel : UserControl, ITelviRel
    {
        #region ComRegistration

        /// <summary>
        /// Runs during COM registration. It strips the HKEY_CLASSES_ROOT prefix so the key can be
        /// reopened under Registry.ClassesRoot, then adds the empty Control subkey that marks the
        /// class as an ActiveX control.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            System.Text.StringBuilder keyTextBuilder = new System.Text.StringBuilder(key);
            keyTextBuilder.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey rkClassKey = Registry.ClassesRoot.OpenSubKey(keyTextBuilder.ToString(), true);
            RegistryKey rkControlKey = rkClassKey.CreateSubKey("Control");
            rkControlKey.Close();

            RegistryKey rkSubKey = rkClassKey.OpenSubKey("InprocServer32", true);
            // Storing the assembly's CodeBase under InprocServer32 lets the runtime find the
            // assembly by its location.
            string asmLocation = Assembly.GetExecutingAssembly().CodeBase;
            rkSubKey.SetValue("CodeBase", asmLocation);

            rkSubKey.Close();
            rkClassKey.Close();
        }

        /// <summary>
        /// Reverses RegisterClass. It returns quietly if the class key is already gone, and the
        /// false arguments stop the deletes from throwing when the Control subkey or CodeBase value
        /// is missing.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            System.Text.StringBuilder keyTextBuilder = new System.Text.StringBuilder(key);
            keyTextBuilder.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey rkClassKey = Registry.ClassesRoot.OpenSubKey(keyTextBuilder.ToString(), true);
            if (rkClassKey == null)
                return;
            rkClassKey.DeleteSubKey("Control", false);

            RegistryKey rkSubKey = rkClassKey.OpenSubKey("InprocServer32", true);
            rkSubKey.DeleteValue("CodeBase", false);
            rkSubKey.Close();
            rkClassKey.Close();
        }

        #endregion

        #region ClassData

        /// <summary>
        /// The ODBC connection applied to every table of each report loaded after it is set. While
        /// null, tables are left as the file defines them.
        /// </summary>
        private ConnectionInfo _connectionInfo;
        /// <summary>
        /// The report currently loaded, or null. This control owns it: CloseReport and Dispose
        /// dispose it.
        /// </summary>
        private ReportDocument _document;
        /// <summary>
        /// Copied into the Handled flag of every viewer error event. It is false until
        /// SetHandleErrors is called.
        /// </summary>
        private bool _handleErrors;
        /// <summary>
        /// HResult of the last viewer error. It is 0 after ClearReport or ShowReport, until the
        /// next error.
        /// </summary>
        private int _lastError;
        private string _lastErrorMessage;

        #endregion

        #region CodeGeneratedByDesigner

        private IContainer components = null;
        private CrystalReportViewer crViewer;

        #endregion

        #region Constructors

        public TelviRel()
        {
            InitializeComponent();

            _lastError = 0;
            _lastErrorMessage = null;

            // Both viewer error events go to one handler, so the last error is recorded whichever
            // event raises it.
            crViewer.Error += HandleError;
            crViewer.HandleException += HandleError;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Empty when no report is open, so GetReportFilePath never returns null. OpenReport
        /// compares against this value.
        /// </summary>
        private string ReportFilePath => _document?.FilePath ?? string.Empty;

        #endregion

        #region PublicMethods

        /// <summary>
        /// Clears the report first, so a report loaded under the old connection is not left open.
        /// </summary>
        public void ClearODBCLogonInfo()
        {
            ClearReport();
            _connectionInfo = null;
        }

        /// <summary>
        /// Detaches the viewer before disposing the document, so the viewer is not left pointing at
        /// a disposed source.
        /// </summary>
        public void ClearReport()
        {
            _lastError = 0;
            _lastErrorMessage = null;

            crViewer.ReportSource = null;
            CloseReport();
        }

        public bool GetHandleErrors()
        {
            return _handleErrors;
        }

        public int GetLastErrorCode()
        {
            return _lastError;
        }

        public string GetLastErrorMessage()
        {
            return _lastErrorMessage;
        }

        /// <summary>
        /// These three counts require a loaded report, because they read _document without a null
        /// check.
        /// </summary>
        public int GetNumberOfPages()
        {
            return _document.ReportRequestStatus.NumberOfPages;
        }

        public int GetNumberOfRecordRead()
        {
            return _document.ReportRequestStatus.NumberOfRecordRead;
        }

        public int GetNumberOfRecordSelected()
        {
            return _document.ReportRequestStatus.NumberOfRecordSelected;
        }

        public string GetReportFilePath()
        {
            return ReportFilePath;
        }

        public bool GetShowCloseButton()
        {
            return crViewer.ShowCloseButton;
        }

        public bool GetShowCopyButton()
        {
            return crViewer.ShowCopyButton;
        }

        public bool GetShowExportButton()
        {
            return crViewer.ShowExportButton;
        }

        public bool GetShowGotoPageButton()
        {
            return crViewer.ShowGotoPageButton;
        }

        public bool GetShowGroupTreeButton()
        {
            return crViewer.ShowGroupTreeButton;
        }

        public bool GetShowLogo()
        {
            return crViewer.ShowLogo;
        }

        public bool GetShowPageNavigateButtons()
        {
            return crViewer.ShowPageNavigateButtons;
        }

        public bool GetShowParameterPanelButton()
        {
            return crViewer.ShowParameterPanelButton;
        }

        public bool GetShowPrintButton()
        {
            return crViewer.ShowPrintButton;
        }

        public bool GetShowRefreshButton()
        {
            return crViewer.ShowRefreshButton;
        }

        public bool GetShowTextSearchButton()
        {
            return crViewer.ShowTextSearchButton;
        }

        public bool GetShowZoomButton()
        {
            return crViewer.ShowZoomButton;
        }

        /// <summary>
        /// Clearing first makes ShowReport reload the file even when it is the one already shown.
        /// With the dialog, the viewer's print dialog is used. Otherwise one uncollated copy goes
        /// to the printer, and 0, 0 as start and end page means all pages.
        /// </summary>
        public void PrintReport(string filePath, bool showPrintDialog)
        {
            ClearReport();
            ShowReport(filePath);

            if (showPrintDialog)
                crViewer.PrintReport();
            else
                _document.PrintToPrinter(1, false, 0, 0);
        }

        /// <summary>
        /// Returns false when no report is loaded instead of reading a null document.
        /// </summary>
        public bool ReportHasRecords()
        {
            return _document is object && _document.HasRecords;
        }

        /// <summary>
        /// Clearing first forces a fresh load. The report is exported without being attached to the
        /// viewer. After the clear the open path is empty, so an empty reportFilePath makes
        /// OpenReport return false and nothing is written.
        /// </summary>
        public void SaveReportAsPdf(string reportFilePath, string pdfFilePath)
        {
            ClearReport();

            if (OpenReport(reportFilePath))
                _document.ExportToDisk(ExportFormatType.PortableDocFormat, pdfFilePath);
        }

        public void SetHandleErrors(bool flag)
        {
            _handleErrors = flag;
        }

        /// <summary>
        /// Clears the current report because the new connection only reaches reports loaded
        /// afterwards. The DSN is passed as ServerName of a CRQE connection.
        /// </summary>
        public void SetODBCLogonInfo(string dsn, string userName, string password)
        {
            ClearReport();

            _connectionInfo = new ConnectionInfo
            {
                ServerName = dsn,
                UserID = userName,
                Password = password,
                Type = ConnectionInfoType.CRQE
            };
        }

        public void SetShowCloseButton(bool value)
        {
            crViewer.ShowCloseButton = value;
        }

        public void SetShowCopyButton(bool value)
        {
            crViewer.ShowCopyButton = value;
        }

        public void SetShowExportButton(bool value)
        {
            crViewer.ShowExportButton = value;
        }

        public void SetShowGotoPageButton(bool value)
        {
            crViewer.ShowGotoPageButton = value;
        }

        public void SetShowGroupTreeButton(bool value)
        {
            crViewer.ShowGroupTreeButton = value;
        }

        public void SetShowLogo(bool value)
        {
            crViewer.ShowLogo = value;
        }

        public void SetShowPageNavigateButtons(bool value)
        {
            crViewer.ShowPageNavigateButtons = value;
        }

        public void SetShowParameterPanelButton(bool value)
        {
            crViewer.ShowParameterPanelButton = value;
        }

        public void SetShowPrintButton(bool value)
        {
            crViewer.ShowPrintButton = value;
        }

        public void SetShowRefreshButton(bool value)
        {
            crViewer.ShowRefreshButton = value;
        }

        public void SetShowTextSearchButton(bool value)
        {
            crViewer.ShowTextSearchButton = value;
        }

        public void SetShowZoomButton(bool value)
        {
            crViewer.ShowZoomButton = value;
        }

        public void ShowProgressAnimation(bool enabled)
        {
            crViewer.ShowProgressAnimation(enabled);
        }

        /// <summary>
        /// Unlike PrintReport, this does not clear first. Showing A and then A again leaves the
        /// viewer as is, because OpenReport returns false and logon is not reapplied.
        /// </summary>
        public void ShowReport(string filePath)
        {
            _lastError = 0;
            _lastErrorMessage = null;

            if (OpenReport(filePath))
                crViewer.ReportSource = _document;
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// For each table, takes its existing logon, replaces only the ConnectionInfo and applies
        /// it back, so other logon settings are kept.
        /// </summary>
        private void ApplyLogonInfo()
        {
            if (_document is null || _connectionInfo is null)
                return;

            foreach (Table table in _document.Database.Tables)
            {
                var logOnInfo = table.LogOnInfo;
                logOnInfo.ConnectionInfo = _connectionInfo;
                table.ApplyLogOnInfo(logOnInfo);
            }
        }

        /// <summary>
        /// Does nothing when no report is open. Nulling the field makes ReportFilePath empty again.
        /// </summary>
        private void CloseReport()
        {
            if (_document is object)
            {
                _document.Dispose();
                _document = null;
            }
        }

        /// <summary>
        /// Stores the exception's HResult and message, then passes the SetHandleErrors choice back
        /// to the viewer.
        /// </summary>
        private void HandleError(object source, ExceptionEventArgs e)
        {
            _lastError = e.Exception.HResult;
            _lastErrorMessage = e.Exception.Message;
            e.Handled = _handleErrors;
        }

        /// <summary>
        /// The comparison is case-sensitive, so a path that differs only in letter case loads
        /// again.
        /// </summary>
        private bool OpenReport(string filePath)
        {
            if (ReportFilePath == filePath)
                return false;

            // Disposes the old document before creating a new one, so at most one document is
            // held.
            CloseReport();

            _document = new ReportDocument();

            try
            {
                _document.Load(filePath);
                ApplyLogonInfo();
            }
            catch
            {
                CloseReport();
                throw;
            }

            return true;
        }

        #endregion

        #region OverridedMembers

        /// <summary>
        /// The report document is not in components, so it is disposed separately here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components is object)
                components.Dispose();

            if (disposing && _document is object)
            {
                _document.Dispose();
                _document = null;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region CodeGeneratedByDesigner

        /// <summary>
        /// The viewer fills the control with the close, copy, group tree, logo and parameter panel
        /// buttons hidden and no tool panel. These are the values the Get methods report until they
        /// are changed.
        /// </summary>
        private void InitializeComponent()
        {
            this.crViewer = new CrystalDecisions.Windows.Forms.CrystalReportViewer();
            this.SuspendLayout();
            // 
            // crViewer
            // 
            this.crViewer.ActiveViewIndex = -1;
            this.crViewer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.crViewer.Cursor = System.Windows.Forms.Cursors.Default;
            this.crViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.crViewer.Location = new System.Drawing.Point(0, 0);
            this.crViewer.Name = "crViewer";
            this.crViewer.ShowCloseButton = false;
            this.crViewer.ShowCopyButton = false;
            this.crViewer.ShowGroupTreeButton = false;
            this.crViewer.ShowLogo = false;
            this.crViewer.ShowParameterPanelButton = false;
            this.crViewer.Size = new System.Drawing.Size(560, 462);
            this.crViewer.TabIndex = 0;
            this.crViewer.ToolPanelView = CrystalDecisions.Windows.Forms.ToolPanelViewType.None;
            // 
            // TelviRel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.crViewer);
            this.Name = "TelviRel";
            this.Size = new System.Drawing.Size(560, 462);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
