// A stand-in for the Crystal Reports runtime, which can't be had here. A report file is plain text,
// one table name a line; its records are the rows of those tables, read through ODBC, 20 a page.
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Odbc;
using System.IO;
using System.Linq;

using CrystalDecisions.Shared;

using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : Component
    {
        private const int RecordsPerPage = 20;

        private List<string> _records;

        static ReportDocument()
        {
            GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        public Database Database { get; private set; }

        public string FilePath { get; private set; }

        public bool HasRecords => Records.Count > 0;

        public ReportRequestStatus ReportRequestStatus => new ReportRequestStatus(Pages.Count, Records.Count);

        internal List<List<string>> Pages
        {
            get
            {
                var pages = new List<List<string>>();
                for (int first = 0; first == 0 || first < Records.Count; first += RecordsPerPage)
                    pages.Add(Records.Skip(first).Take(RecordsPerPage).ToList());
                return pages;
            }
        }

        private List<string> Records => _records ?? (_records = Database.Tables.SelectMany(table => table.ReadRecords()).ToList());

        /// <summary>
        /// In this stub formatType is ignored and a PDF is always written, while Crystal Reports
        /// writes the file in the format that formatType names.
        /// </summary>
        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            WritePdf(Pages, fileName);
        }

        public void Load(string filename)
        {
            Database = new Database(File.ReadAllLines(filename).Where(line => line.Trim().Length > 0));
            FilePath = filename;
        }

        public void PrintToPrinter(int nCopies, bool collated, int startPage, int endPage)
        {
            var pages = startPage == 0 && endPage == 0 ? Pages : Pages.Skip(startPage - 1).Take(endPage - startPage + 1).ToList();
            var job = collated
                ? Enumerable.Repeat(pages, nCopies).SelectMany(copy => copy)
                : pages.SelectMany(page => Enumerable.Repeat(page, nCopies));

            // The printer is a device: each print job lands as a PDF file in the stand-in printer's folder.
            string printer = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "printer")).FullName;
            WritePdf(job, Path.Combine(printer, $"{Path.GetFileNameWithoutExtension(FilePath)}-{System.Guid.NewGuid()}.pdf"));
        }

        private static void WritePdf(IEnumerable<List<string>> pages, string fileName)
        {
            var pdf = new PdfDocument();
            pdf.Options.CompressContentStreams = false;
            var font = new XFont("Arial", 10);

            foreach (var records in pages)
            {
                using (var graphics = XGraphics.FromPdfPage(pdf.AddPage()))
                {
                    for (int i = 0; i < records.Count; i++)
                        graphics.DrawString(records[i], font, XBrushes.Black, 40, 60 + 36 * i);
                }
            }

            pdf.Save(fileName);
        }
    }

    public class ReportRequestStatus
    {
        internal ReportRequestStatus(int pages, int records)
        {
            NumberOfPages = pages;
            NumberOfRecordRead = records;
            NumberOfRecordSelected = records;
        }

        public int NumberOfPages { get; }

        public int NumberOfRecordRead { get; }

        // Stand-in reports have no selection formula: every record read is selected.
        public int NumberOfRecordSelected { get; }
    }

    public class Database
    {
        internal Database(IEnumerable<string> tableNames)
        {
            Tables = tableNames.Select(name => new Table(name.Trim())).ToList();
        }

        public List<Table> Tables { get; }
    }

    public class Table
    {
        private TableLogOnInfo _logOnInfo = new TableLogOnInfo();

        internal Table(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public TableLogOnInfo LogOnInfo => new TableLogOnInfo { ConnectionInfo = _logOnInfo.ConnectionInfo };

        public void ApplyLogOnInfo(TableLogOnInfo logonInfo)
        {
            _logOnInfo = logonInfo;
        }

        internal List<string> ReadRecords()
        {
            var info = _logOnInfo.ConnectionInfo;
            var records = new List<string>();

            using (var connection = new OdbcConnection($"DSN={info.ServerName};UID={info.UserID};PWD={info.Password}"))
            using (var command = new OdbcCommand("SELECT * FROM " + Name, connection))
            {
                connection.Open();

                using (var reader = command.ExecuteReader())
                {
                    var fields = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(fields);
                        records.Add(string.Join(" ", fields));
                    }
                }
            }

            return records;
        }
    }
}
