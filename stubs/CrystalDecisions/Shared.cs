// A stand-in for the Crystal Reports runtime, which can't be had here: the logon and export types that TelviRel uses.
namespace CrystalDecisions.Shared
{
    public enum ConnectionInfoType
    {
        CRQE
    }

    /// <summary>
    /// Only PDF is listed here; the real enum has many more export formats.
    /// </summary>
    public enum ExportFormatType
    {
        PortableDocFormat
    }

    public class ConnectionInfo
    {
        public string ServerName { get; set; }

        public string UserID { get; set; }

        public string Password { get; set; }

        public ConnectionInfoType Type { get; set; }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
    }
}
