namespace UWBPlate
{
    /// <summary>
    /// One scanned part label and what the laser-marking and RF records say about it.
    /// </summary>
    public class ModelInfo
    {
        public string DataMatrix;
        public string LotNo;
        public string ModelNo;
        public string CarModel;
        public string ProductType;
        public string ProcessLabel;
    }
}
