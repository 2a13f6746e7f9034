namespace Brimerel.MIP.Platform.Domain
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One chapter of an instrument report.
    /// </summary>
    public class ReportData
    {
        public ReportType ReportType { get; set; }

        public List<ReportSection> Sections { get; set; } = new List<ReportSection>();
    }

    /// <summary>
    /// A section of a report chapter: key/value data, a table, graphs or error log entries.
    /// </summary>
    public class ReportSection
    {
        public string Header { get; set; }

        public string SubHeader { get; set; }

        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();

        public List<string> TableHeaders { get; set; } = new List<string>();

        public Dictionary<short, TableData> TableDatas { get; set; } = new Dictionary<short, TableData>();

        public Dictionary<string, GraphData> GraphDatas { get; set; } = new Dictionary<string, GraphData>();

        public Dictionary<uint, ErrorLogData> ErrorLogDatas { get; set; } = new Dictionary<uint, ErrorLogData>();
    }

    /// <summary>
    /// One row of a report table.
    /// </summary>
    public class TableData
    {
        public short Id { get; set; }

        public string IdString { get; set; }

        public List<string> Values { get; set; } = new List<string>();
    }

    /// <summary>
    /// One curve of a report graph.
    /// </summary>
    public class GraphData
    {
        public string XAxisTitle { get; set; }

        public string YAxisTitle { get; set; }

        public List<double> XValues { get; set; } = new List<double>();

        public List<double> YValues { get; set; } = new List<double>();

        public bool YLogaritmic { get; set; }

        public double YLogBase { get; set; }
    }

    /// <summary>
    /// One entry of the instrument's error log.
    /// </summary>
    public class ErrorLogData
    {
        public uint Id { get; set; }

        public DateTime ErrorDate { get; set; }

        public string Description { get; set; }
    }
}
