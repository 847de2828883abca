namespace UWBPlate
{
    /// <summary>
    /// Worker ID and Option password, read from Config\Id.xml with XmlSerializer.
    /// </summary>
    public class LoginInfo
    {
        public string ID;
        public string Password;
    }
}
