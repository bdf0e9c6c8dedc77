/*
 * Defines two enums: fax job states with explicit numbers, and output destinations.
 */
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;


namespace SQLRepository
{
    /// <summary>
    /// Explicit numbers keep each member's value fixed even if members are reordered.
    /// </summary>
    public enum FAXSTATUS {
        Pending = 0,
        Inprogress = 1,
        Failed = 2,
        Completed = 3
    }

    /// <summary>
    /// Without explicit numbers, Storage is 0 and Printer is 1.
    /// </summary>
    public enum FAXOUTPUTTYPE
    {
        Storage,
        Printer
    }

}
