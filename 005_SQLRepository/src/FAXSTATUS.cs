using System.Data.SQLite;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;


namespace SQLRepository
{
    /// <summary>
    /// Explicit values fix each state's number; renumbering changes what stored integers mean.
    /// </summary>
    public enum FAXSTATUS {
        NEW = 0,
        INPROGRESS = 1,
        FAILED = 2, 
        COMPLETED = 3
    }

}
