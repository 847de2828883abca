namespace UWBPlate
{
    /// <summary>
    /// Station settings, read from Config\Config.xml with XmlSerializer.
    /// </summary>
    public class Config
    {
        public string LineNo;
        public string COMMPORT;
        public int Baudrate;
    }
}
