/*
 * Declares the dual COM interface through which COM clients drive the report control. It covers
 * loading, showing, printing and PDF export of report files, setting or clearing ODBC logon
 * details, reading page and record counts and the last error, and paired Get/Set calls for each
 * viewer toolbar button. Properties are written as explicit getter and setter methods.
 */
using System.Runtime.InteropServices;

namespace TelviRel
{
    /// <summary>
    /// COM clients bind to this fixed interface identifier and to the member order, so changing
    /// either breaks callers built against it.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("24BFAF87-B6E8-4518-99CE-BED737178CF9")]
    public interface ITelviRel
    {
        void ClearODBCLogonInfo();

        void ClearReport();

        bool GetHandleErrors();

        int GetLastErrorCode();

        string GetLastErrorMessage();

        int GetNumberOfPages();

        int GetNumberOfRecordRead();

        int GetNumberOfRecordSelected();

        string GetReportFilePath();

        bool GetShowCloseButton();

        bool GetShowCopyButton();

        bool GetShowExportButton();

        bool GetShowGotoPageButton();

        bool GetShowGroupTreeButton();

        bool GetShowLogo();

        bool GetShowPageNavigateButtons();

        bool GetShowParameterPanelButton();

        bool GetShowPrintButton();

        bool GetShowRefreshButton();

        bool GetShowTextSearchButton();

        bool GetShowZoomButton();

        /// <summary>
        /// The flag picks between an interactive print dialog and direct printing.
        /// </summary>
        void PrintReport(string filePath, bool showPrintDialog);

        bool ReportHasRecords();

        void SaveReportAsPdf(string reportFilePath, string pdfFilePath);

        void SetHandleErrors(bool flag);

        void SetODBCLogonInfo(string dsn, string userName, string password);

        void SetShowCloseButton(bool value);

        void SetShowCopyButton(bool value);

        void SetShowExportButton(bool value);

        void SetShowGotoPageButton(bool value);

        void SetShowGroupTreeButton(bool value);

        void SetShowLogo(bool value);

        void SetShowPageNavigateButtons(bool value);

        void SetShowParameterPanelButton(bool value);

        void SetShowPrintButton(bool value);

        void SetShowRefreshButton(bool value);

        void SetShowTextSearchButton(bool value);

        void SetShowZoomButton(bool value);

        void ShowProgressAnimation(bool enabled);

        void ShowReport(string filePath);
    }
}
