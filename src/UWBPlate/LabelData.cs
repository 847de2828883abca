/*
 * Declares LabelData, an empty class with no fields or members.
 */
namespace UWBPlate
{
    public class LabelData
    {
    }
}
