namespace UWBPlate
{
    /// <summary>
    /// SQL Server address, account and database names, read from Config\db.xml.
    /// </summary>
    public class DBConf
    {
        public string IP;
        public string UserID;
        public string Pwd;
        public string LaserMarkingDB;
        public string UWBDB;
    }
}
